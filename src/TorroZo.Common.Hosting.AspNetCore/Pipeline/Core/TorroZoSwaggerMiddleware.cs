using Swashbuckle.AspNetCore.Swagger;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;

/// <summary>
/// Serves the OpenAPI document and Swagger UI where Swagger is registered
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.Swagger)]
public class TorroZoSwaggerMiddleware : IOEliteMiddleware
{
    public void Configure(WebApplication app)
    {
        if (app.Services.GetService<ISwaggerProvider>() != null)
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }
    }

    public bool ShouldApply(OeAppType appType)
    {
        return appType.IsApiApplication();
    }
}
