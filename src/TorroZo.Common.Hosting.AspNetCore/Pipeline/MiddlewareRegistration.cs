/*
 * Wraps a delegate that adds custom middleware to a WebApplication and tags it with the pipeline
 * stage and priority it belongs to. Configure only invokes that delegate on the given app.
 */
namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Custom middleware to configure at a pipeline stage
/// </summary>
public class MiddlewareRegistration
{
    private readonly Action<WebApplication> _middleware;

    public MiddlewareRegistration(MiddlewarePipelineStage stage, Action<WebApplication> middleware, int priority)
    {
        Stage = stage;
        _middleware = middleware;
        Priority = priority;
    }

    public MiddlewarePipelineStage Stage { get; }

    public int Priority { get; }

    public void Configure(WebApplication app)
    {
        _middleware(app);
    }
}
