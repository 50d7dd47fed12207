/*
 * Declares a response type for an action whose output may be transformed, keeping the type it came
 * from and an optional context identifier.
 */
using Microsoft.AspNetCore.Mvc;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger;

/// <summary>
/// Marks a response as supporting transformation-aware documentation
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class TransformedResponseAttribute : ProducesResponseTypeAttribute
{
    /// <summary>
    /// With showTransformedStructure true the base registers object as the response type, otherwise
    /// originalType.
    /// </summary>
    public TransformedResponseAttribute(Type originalType, int statusCode = StatusCodes.Status200OK, string contextIdentifier = null, bool showTransformedStructure = true)
        : base(showTransformedStructure ? typeof(object) : originalType, statusCode)
    {
        OriginalType = originalType;
        ContextIdentifier = contextIdentifier;
        ShowTransformedStructure = showTransformedStructure;
    }

    public Type OriginalType { get; }
    public string ContextIdentifier { get; }
    public bool ShowTransformedStructure { get; }

    /// <summary>
    /// Creates a context identifier for the transformation
    /// </summary>
    public static string CreateContextIdentifier(string httpMethod, string routePattern)
    {
        // ("get", "/customers/{customerId}") gives "GET:/customers/{customerId}".
        return $"{httpMethod.ToUpperInvariant()}:{routePattern}";
    }
}
