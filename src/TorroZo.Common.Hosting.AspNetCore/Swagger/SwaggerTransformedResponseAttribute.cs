using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger;

/// <summary>
/// Marks the response type and status code for a full response when top-level propagation is disabled.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class SwaggerTransformedResponseAttribute : ProducesResponseTypeAttribute
{
    /// <summary>
    /// Declares which schema/status pair should be documented for the endpoint.
    /// </summary>
    /// <param name="responseType">The model type that maps to a schema within <c>OpenApiSettings.Schemas</c>.</param>
    /// <param name="statusCode">HTTP status code that represents the transformed response.</param>
    /// <param name="contextIdentifier">Context identifier that should be used to resolve schemas during documentation.</param>
    public SwaggerTransformedResponseAttribute(Type responseType, int statusCode = StatusCodes.Status200OK,
        string? contextIdentifier = null) : base(responseType, statusCode)
    {
        // Stored as passed, so it stays null when omitted. The base attribute keeps the type and
        // status code, and AllowMultiple lets one method carry several of these, one per
        // schema/status pair.
        ContextIdentifier = contextIdentifier;
    }

    /// <summary>
    /// Gets the context identifier used when resolving schemas for the documented response.
    /// </summary>
    public string? ContextIdentifier { get; }
}
