/*
 * Shared state of lifecycle phases: settings fixed at creation, a mutable Data bag, and a service
 * provider set later.
 */
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// What the lifecycle phases of an application share
/// </summary>
public class LifecycleContext
{
    public IConfiguration Configuration { get; init; } = null!;

    public ILogger Logger { get; init; } = null!;

    public OeAppType AppType { get; init; }

    public string ApplicationName { get; init; } = string.Empty;

    public string[] Args { get; init; } = [];

    public Dictionary<string, object> Data { get; } = new();

    public IServiceProvider? ServiceProvider { get; set; }

    /// <summary>
    /// Throws KeyNotFoundException for an absent key and InvalidCastException when the stored value
    /// is not a T.
    /// </summary>
    public T GetData<T>(string key)
    {
        return (T)Data[key];
    }
}
