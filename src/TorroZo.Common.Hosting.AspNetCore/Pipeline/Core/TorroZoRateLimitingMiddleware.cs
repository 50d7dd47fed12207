using Microsoft.AspNetCore.Builder;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.RateLimiting.Extensions;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Feature-specific middleware for rate limiting
/// Configures and applies rate limiting for API requests based on service type
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.RateLimiting)]
public class TorroZoRateLimitingMiddleware : IOEliteMiddleware
{
    /// <summary>
    /// Where this runs in the chain comes from the MiddlewareOrder attribute on the class, not from
    /// this method.
    /// </summary>
    public void Configure(WebApplication app)
    {
        // Call the static extension method to register rate limiting middleware
        app.UseRateLimiting();
    }

    public bool ShouldApply(OeAppType appType)
    {
        // Apply rate limiting only to API applications
        return IsApiApplication(appType);
    }

    /// <summary>
    /// Only these six API app types are rate limited; any other value, including ones added later,
    /// falls through to false.
    /// </summary>
    private static bool IsApiApplication(OeAppType appType)
    {
        return appType switch
        {
            OeAppType.ApiServiceV1_0 => true,
            OeAppType.ApiServiceV1_1 => true,
            OeAppType.TorroZoApiService => true,
            OeAppType.MonoApiService => true,
            OeAppType.TenantApiService => true,
            OeAppType.PlatformApiService => true,
            _ => false
        };
    }
}
