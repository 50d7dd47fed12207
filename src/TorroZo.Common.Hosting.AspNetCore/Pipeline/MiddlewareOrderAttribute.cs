namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Specifies the execution order and stage for middleware
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class MiddlewareOrderAttribute : Attribute
{
    /// <summary>
    /// Priority defaults to 0 and only orders middleware within the same stage; this attribute
    /// merely stores both values.
    /// </summary>
    public MiddlewareOrderAttribute(MiddlewarePipelineStage stage, int priority = 0)
    {
        Stage = stage;
        Priority = priority;
    }

    /// <summary>
    /// Gets the middleware pipeline stage
    /// </summary>
    public MiddlewarePipelineStage Stage { get; }

    /// <summary>
    /// Gets the priority within the stage
    /// </summary>
    public int Priority { get; }
}
