namespace TorroZo.Restme.RateLimiting.Models;

/// <summary>
/// Fixed-window rate limit applied to each client address
/// </summary>
public class RateLimitOptions
{
    /// <summary>
    /// Requests a client may make in one window
    /// </summary>
    public int PermitLimit { get; set; } = 100;

    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(1);
}
