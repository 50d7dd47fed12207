using TorroZo.Common.Hosting.Configuration;

namespace TorroZo.Common.Hosting.Lifecycle.Phases;

/// <summary>
/// Lifecycle phase in which the application's services are registered
/// </summary>
public class DependencyInjectionPhase : ILifecyclePhase
{
    public Action<DependencyInjectionOptions>? DependencyInjectionOptions { get; set; }

    /// <summary>
    /// Only logs and completes at once; the executor still awaits it before the next phase.
    /// </summary>
    public Task ExecuteAsync(LifecycleContext context)
    {
        context.Logger.LogInformation("🧩 Dependency injection phase of {Application} ({AppType})", context.ApplicationName, context.AppType);
        return Task.CompletedTask;
    }
}
