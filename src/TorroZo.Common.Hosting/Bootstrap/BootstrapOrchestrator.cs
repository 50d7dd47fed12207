namespace TorroZo.Common.Hosting.Bootstrap;

/// <summary>
/// Logger category of the application bootstrap
/// </summary>
public class BootstrapOrchestrator
{
}
