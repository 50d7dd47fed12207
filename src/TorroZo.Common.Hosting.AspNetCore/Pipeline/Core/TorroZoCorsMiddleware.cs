/*
 * Turns on CORS with the policy named 'DefaultCorsPolicy' at the Cors stage for every defined app
 * type, but only when the CORS options hold a policy of that name.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Options;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Applies the 'DefaultCorsPolicy' CORS policy where it is registered
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.Cors)]
public class TorroZoCorsMiddleware : IOEliteMiddleware
{
    public void Configure(WebApplication app)
    {
        // The name must match the one AddTorroZoCors registers. If AddCors was never called or the
        // policy has another name, the lookup gives null and CORS stays off.
        if (app.Services.GetService<IOptions<CorsOptions>>()?.Value.GetPolicy("DefaultCorsPolicy") != null)
        {
            app.UseCors("DefaultCorsPolicy");
        }
    }

    public bool ShouldApply(OeAppType appType)
    {
        return appType.IsWebApplication();
    }
}
