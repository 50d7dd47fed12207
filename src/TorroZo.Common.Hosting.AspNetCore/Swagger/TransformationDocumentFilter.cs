/*
 * Appends a fixed Markdown section on response transformations to the OpenAPI document's
 * description, at most once per document.
 */
using Microsoft.OpenApi;
using TorroZo.Common.ModelTransformation;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger;

/// <summary>
/// Swagger document filter that adds transformation information to the document
/// </summary>
public class TransformationDocumentFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // Add description to API info
        if (swaggerDoc.Info.Description == null)
        {
            // A null description becomes empty so the Contains check and the append below need no
            // null handling.
            swaggerDoc.Info.Description = "";
        }

        // Check if our transformation note already exists to avoid duplicates
        if (swaggerDoc.Info.Description.Contains("## Response Transformations", StringComparison.OrdinalIgnoreCase))
        {
            // The heading is matched case-insensitively, so running the filter again on the same
            // document, or on a description that already has this heading, adds nothing.
            return; // Already added, skip
        }

        // The text starts with blank lines so the heading stays a separate Markdown block after
        // any existing description.
        swaggerDoc.Info.Description += @"

## Response Transformations

This API uses dynamic response transformations based on the endpoint context.
The actual response structure may differ from the documented types based on:

- **Endpoint Pattern**: Different endpoints may return different fields for the same entity
- **User Context**: Authenticated vs anonymous users may receive different data
- **Request Context**: Additional headers or parameters may affect the response

### Transformation Contexts

- `GET:/customers/{customerId}` - Full customer profile with all available fields
- `GET:/customers` - Customer summary list with limited fields for performance
- `POST:/customers/register` - Registration response with minimal fields
- `PUT:/customers/{customerId}` - Update response with updated fields only

### Note
The response schemas shown in this documentation represent the general structure.
Actual responses are dynamically transformed and may contain additional or fewer fields
depending on the specific context and user permissions.
";
    }
}
