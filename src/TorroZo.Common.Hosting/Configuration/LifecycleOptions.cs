namespace TorroZo.Common.Hosting.Configuration;

/// <summary>
/// Options of an application's lifecycle
/// </summary>
public class LifecycleOptions
{
    /// <summary>
    /// Adjusts the automatic registration of the application's services
    /// </summary>
    public Action<DependencyInjectionOptions>? DependencyInjectionOptions { get; set; }
}
