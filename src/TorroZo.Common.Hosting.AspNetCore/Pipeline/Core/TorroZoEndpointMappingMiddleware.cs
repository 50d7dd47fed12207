/*
 * Maps attribute-routed controllers such as CustomersController to endpoints at the
 * EndpointMapping stage, for every defined app type.
 */
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Maps the application's controllers
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.EndpointMapping)]
public class TorroZoEndpointMappingMiddleware : IOEliteMiddleware
{
    public void Configure(WebApplication app)
    {
        // This step has no registration check, so the controller services must already be added.
        app.MapControllers();
    }

    public bool ShouldApply(OeAppType appType)
    {
        return appType.IsWebApplication();
    }
}
