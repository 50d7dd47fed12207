/*
 * Adds authorization at the Authorization stage for every defined app type, but only when the
 * policy evaluator service is registered.
 */
using Microsoft.AspNetCore.Authorization.Policy;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Authorization, where it is registered
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.Authorization)]
public class TorroZoAuthorizationMiddleware : IOEliteMiddleware
{
    public void Configure(WebApplication app)
    {
        // The policy evaluator serves as the sign that authorization services exist, and without
        // it UseAuthorization is not called.
        if (app.Services.GetService<IPolicyEvaluator>() != null)
        {
            app.UseAuthorization();
        }
    }

    public bool ShouldApply(OeAppType appType)
    {
        return appType.IsWebApplication();
    }
}
