/*
 * Adds ASP.NET Core authentication at the Authentication stage for every defined app type, but
 * only when an authentication scheme provider is registered.
 */
using Microsoft.AspNetCore.Authentication;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Authentication, where it is registered
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.Authentication)]
public class TorroZoAuthenticationMiddleware : IOEliteMiddleware
{
    public void Configure(WebApplication app)
    {
        // If authentication services were never added, this service is absent and the step is
        // skipped.
        if (app.Services.GetService<IAuthenticationSchemeProvider>() != null)
        {
            app.UseAuthentication();
        }
    }

    public bool ShouldApply(OeAppType appType)
    {
        return appType.IsWebApplication();
    }
}
