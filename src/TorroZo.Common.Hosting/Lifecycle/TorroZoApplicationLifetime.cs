/*
 * Logs one line when the host starts its hosted services and one when it stops them, naming the
 * application and environment taken from IHostEnvironment. It does no other work and both methods
 * finish synchronously.
 */
namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// Hosted service that logs the application's start and stop
/// </summary>
public class TorroZoApplicationLifetime : IHostedService
{
    private readonly IHostEnvironment _environment;
    private readonly ILogger<TorroZoApplicationLifetime> _logger;

    public TorroZoApplicationLifetime(IHostEnvironment environment, ILogger<TorroZoApplicationLifetime> logger)
    {
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Returning a completed task means host startup never waits on this service.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("🚀 {Application} started in {Environment}", _environment.ApplicationName, _environment.EnvironmentName);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("🛑 {Application} stopped", _environment.ApplicationName);
        return Task.CompletedTask;
    }
}
