using Microsoft.AspNetCore.Builder;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Interface for TorroZo middleware components that can be registered in the pipeline
/// </summary>
public interface IOEliteMiddleware
{
    /// <summary>
    /// Configures the middleware in the application pipeline
    /// </summary>
    /// <param name="app">Web application instance</param>
    void Configure(WebApplication app);
    
    /// <summary>
    /// Determines if this middleware should be applied based on the app type
    /// </summary>
    /// <param name="appType">Application type</param>
    /// <returns>True if middleware should be applied</returns>
    bool ShouldApply(OeAppType appType);
}
