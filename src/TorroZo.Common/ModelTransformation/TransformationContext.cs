using TorroZo.Common.Hosting.AspNetCore.Swagger;

namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// Identifies where a model is being returned, so transformers can pick the shape for it
/// </summary>
public class TransformationContext
{
    public string ContextIdentifier { get; init; } = string.Empty;

    public static TransformationContext Create(string contextIdentifier)
    {
        return new TransformationContext { ContextIdentifier = contextIdentifier };
    }

    /// <summary>
    /// Context of an endpoint, identified as <c>METHOD:/route/template</c>
    /// </summary>
    public static TransformationContext CreateForEndpoint(string httpMethod, string routeTemplate, string? controllerName)
    {
        return Create(TransformedResponseAttribute.CreateContextIdentifier(httpMethod, routeTemplate));
    }
}
