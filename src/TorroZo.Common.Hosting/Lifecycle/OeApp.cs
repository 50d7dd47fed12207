using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// Base of TorroZo applications: creates the lifecycle context, runs the lifecycle phases in order, then the application
/// </summary>
public abstract class OeApp
{
    protected OeApp()
    {
        // No host exists yet, so the lifecycle logs to the console
        Logger = LoggerFactory.Create(logging => logging.AddConsole()).CreateLogger(GetType().Name);
    }

    protected ILogger Logger { get; }

    protected LifecycleExecutor LifecycleExecutor { get; } = new();

    /// <summary>
    /// The options are stored before the phases run, so a phase can read them with GetData. The
    /// application starts only after every phase completed.
    /// </summary>
    public async Task RunAsync<T>(string[] args, string applicationName, LifecycleOptions options)
        where T : class, IAppConfig
    {
        var context = await CreateLifecycleContextAsync<T>(args, applicationName);
        context.Data["LifecycleOptions"] = options;
        // Phases are added here, after the context exists and before any runs.
        ConfigureLifecyclePhases(options);
        await LifecycleExecutor.ExecuteAsync(context);
        await RunApplicationAsync(context);
    }

    protected abstract Task<LifecycleContext> CreateLifecycleContextAsync<T>(string[] args, string applicationName)
        where T : class, IAppConfig;

    protected abstract void ConfigureLifecyclePhases(LifecycleOptions options);

    protected abstract Task RunApplicationAsync(LifecycleContext context);
}
