/*
 * At the Routing stage, adds response compression when its provider is registered and then always
 * adds routing, for every defined app type.
 */
using Microsoft.AspNetCore.ResponseCompression;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Response compression (where its services are registered), then routing
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.Routing)]
public class TorroZoRoutingMiddleware : IOEliteMiddleware
{
    public void Configure(WebApplication app)
    {
        if (app.Services.GetService<IResponseCompressionProvider>() != null)
        {
            // Compression is added before routing so that it wraps the responses of every later
            // middleware and endpoint.
            app.UseResponseCompression();
        }

        app.UseRouting();
    }

    public bool ShouldApply(OeAppType appType)
    {
        return appType.IsWebApplication();
    }
}
