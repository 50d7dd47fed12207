using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger;

/// <summary>
/// Ensures controller-level ITagsMetadata (from [Tags("...")] attribute) is honored
/// even when operation-level ApiExplorer contributes additional tags (e.g. FluentValidation
/// or MVC defaults resulting in "Misc" or duplicate tag entries).
/// Specifically: if the declaring controller (or a base controller) has a custom tag attribute,
/// we will replace the operation's tag set with that custom set.
/// </summary>
public class CustomTagsOperationFilter : IOperationFilter
{
    /// <summary>
    /// The tag set is replaced only when some class in the controller's chain has a tags attribute
    /// with at least one entry. Otherwise the tags from earlier filters stay as they are.
    /// </summary>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        Type? controllerType = GetControllerTypeFromContext(context);
        if (controllerType == null)
            return;

        // Walk the inheritance chain looking for an ITagsMetadata attribute declared on a controller
        ITagsMetadata? tagsMetadata = FindTagsAttributeInHierarchy(controllerType);
        if (tagsMetadata != null && tagsMetadata.Tags.Any())
        {
            // Replace (not append) tags to avoid stray framework defaults like "Misc"
            operation.Tags.Clear();
            foreach (var tag in tagsMetadata.Tags)
            {
                operation.Tags.Add(new OpenApiTagReference(tag));
            }
        }
    }

    private static Type? GetControllerTypeFromContext(OperationFilterContext context)
    {
        // ControllerTypeInfo is the concrete controller, so an action inherited from a base
        // controller is tagged by the derived class's attribute, not the base's.
        if (context.ApiDescription.ActionDescriptor is ControllerActionDescriptor cad)
            return cad.ControllerTypeInfo.AsType();
        // Fallback: declaring type of the method (may be a controller already derived)
        return context.MethodInfo.DeclaringType;
    }

    private static ITagsMetadata? FindTagsAttributeInHierarchy(Type controllerType)
    {
        var current = controllerType;
        // Walks from the most derived class upward and stops before object. The nearest attribute
        // wins, so a derived controller's tags override its base's.
        while (current != null && current != typeof(object))
        {
            // Attributes are read with inherit false so each level is checked on its own. If one
            // class declares several, only the first one returned is used.
            var attr = current
                .GetCustomAttributes(false)
                .OfType<ITagsMetadata>()
                .FirstOrDefault();
            if (attr != null)
                return attr;
            current = current.BaseType;
        }
        return null;
    }
}
