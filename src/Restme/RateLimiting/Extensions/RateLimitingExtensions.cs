/*
 * Registers ASP.NET Core's rate limiter with one global fixed-window limiter partitioned by client
 * IP address, and then enables it. AddRateLimiting must run on the services before UseRateLimiting
 * adds the middleware that relies on that registration.
 */
using System.Threading.RateLimiting;
using TorroZo.Restme.RateLimiting.Models;

namespace TorroZo.Restme.RateLimiting.Extensions;

public static class RateLimitingExtensions
{
    /// <summary>
    /// Adds a fixed-window rate limiter per client address; requests past the limit get 429
    /// </summary>
    public static IServiceCollection AddRateLimiting(this IServiceCollection services, Action<RateLimitOptions>? configure = null)
    {
        var options = new RateLimitOptions();
        // With no configure action, the defaults in RateLimitOptions apply.
        configure?.Invoke(options);
        services.AddRateLimiter(limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            limiter.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                    _ => new FixedWindowRateLimiterOptions { PermitLimit = options.PermitLimit, Window = options.Window }));
        });
        return services;
    }

    public static WebApplication UseRateLimiting(this WebApplication app)
    {
        app.UseRateLimiter();
        return app;
    }
}
