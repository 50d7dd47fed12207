namespace TorroZo.Common.Hosting.Lifecycle.Phases;

/// <summary>
/// Lifecycle phase in which the application's configuration is loaded
/// </summary>
public class ConfigurationPhase : ILifecyclePhase
{
    /// <summary>
    /// Only logs. The phase's work comes from its place in the executor's order.
    /// </summary>
    public Task ExecuteAsync(LifecycleContext context)
    {
        context.Logger.LogInformation("⚙️ Configuration phase of {Application} ({AppType})", context.ApplicationName, context.AppType);
        return Task.CompletedTask;
    }
}
