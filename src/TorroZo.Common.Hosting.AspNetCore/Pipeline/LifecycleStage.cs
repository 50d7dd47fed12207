namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Defines lifecycle stages for application configuration
/// </summary>
public enum LifecycleStage
{
    /// <summary>
    /// Execute after essential services are configured but before other services
    /// </summary>
    BeforeServiceConfiguration,
    
    /// <summary>
    /// Execute after all services are configured
    /// </summary>
    AfterServiceConfiguration
}
