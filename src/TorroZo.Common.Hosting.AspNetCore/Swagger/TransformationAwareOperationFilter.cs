/*
 * Rewrites the JSON schema of successful responses in the generated OpenAPI document for actions
 * whose return type, or whose collection element type, implements ITransformable. Apply derives an
 * endpoint context from the HTTP method, a normalized route and the controller name. For each 2xx
 * response it unwraps the return type, builds a throwaway instance with its parameterless
 * constructor, and runs it through IModelTransformationService from a fresh scope. The transformed
 * object's public properties then become the schema. A loose fallback schema with only an id is
 * used when the service is absent, no instance can be made, the same object comes back, or
 * anything throws.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger;

/// <summary>
/// Swagger operation filter that applies model transformations to OpenAPI documentation
/// </summary>
public class TransformationAwareOperationFilter : IOperationFilter
{
    /// <summary>
    /// Root provider; a scope is created per schema build so scoped transformation services can be
    /// resolved and then disposed.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public TransformationAwareOperationFilter(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var actionMethod = context.MethodInfo;
        // Every occurrence of "Controller" is removed, so CustomersController gives Customers;
        // null when the method has no declaring type.
        var controllerName = context.MethodInfo.DeclaringType?.Name?.Replace("Controller", "");
        // Falls back to GET and an empty route when the API description leaves them unset; the
        // empty route normalizes to "/".
        var httpMethod = context.ApiDescription.HttpMethod ?? "GET";
        var routeTemplate = context.ApiDescription.RelativePath ?? "";

        // Normalize the route template for better context matching
        var normalizedTemplate = NormalizeRouteTemplate(routeTemplate);

        // Create transformation context for this endpoint
        var transformationContext = TransformationContext.CreateForEndpoint(
            httpMethod, normalizedTemplate, controllerName);
        

        // Look for responses that might be transformed
        foreach (var response in operation.Responses)
        {
            var statusCode = response.Key;
            var responseInfo = response.Value;

            // Keys that are not plain integers, such as "default", are skipped along with non-2xx
            // codes, so error response schemas stay as generated.
            if (int.TryParse(statusCode, out var code) && code >= 200 && code < 300)
            {
                // Try to find transformation-aware schema for this response
                UpdateResponseSchemaAutomatically(responseInfo, actionMethod, transformationContext, context);
            }
        }
    }

    private void UpdateResponseSchemaAutomatically(
        IOpenApiResponse response,
        MethodInfo actionMethod,
        TransformationContext transformationContext,
        OperationFilterContext context)
    {
        // Extract the actual return type from the action method
        var actionReturnType = GetActionReturnType(actionMethod);
        // Null means the action returns IActionResult or ActionResult, whose payload type cannot
        // be known from the signature.
        if (actionReturnType == null) return;

        // Check if this type should be transformed
        if (IsTransformableType(actionReturnType))
        {
            // Create a dynamic schema that reflects the transformation
            var transformedSchema = CreateSchemaFromTransformation(actionReturnType, transformationContext, context);

            // Update the response schema
            if (transformedSchema != null && response.Content?.ContainsKey("application/json") == true)
            {
                // Only an existing application/json entry is replaced; responses without that
                // media type keep their schema.
                response.Content["application/json"].Schema = transformedSchema;
            }
        }
    }

    
    private string NormalizeRouteTemplate(string routeTemplate)
    {
        // An empty template maps to "/"; otherwise the steps below run in order on a copy with
        // exactly one leading slash.
        if (string.IsNullOrEmpty(routeTemplate))
            return "/";

        // Replace route parameters with generic placeholders
        var normalized = routeTemplate;

        // Ensure a single leading slash
        normalized = "/" + normalized.TrimStart('/');

        // Replace actual IDs with generic {id} placeholders for better pattern matching
        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"/[0-9a-fA-F]{24}",  // MongoDB ObjectId pattern
            "/{id}");

        // Runs after the 24-hex-digit pass so a hex identifier that starts with digits is replaced
        // whole rather than having only its leading digits swapped.
        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"/\d+",  // Numeric IDs
            "/{id}");

        // Replace route parameters with generic names based on context
        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"/{[^}]+}",
            match =>
            {
                // Checks are ordered, so {customerOrderId} becomes {customerId}; constraints are
                // dropped, so {customerKey:guid} also becomes {customerId}, and any unmatched
                // parameter becomes {id}.
                var param = match.Value.ToLower();
                if (param.Contains("customer")) return "/{customerId}";
                if (param.Contains("product")) return "/{productId}";
                if (param.Contains("order")) return "/{orderId}";
                if (param.Contains("address")) return "/{addressId}";
                return "/{id}";
            });

        // Example: "api/products/{productId:int}/reviews/7" normalizes to
        // "/api/products/{productId}/reviews/{id}".
        return normalized;
    }

    private Type GetActionReturnType(MethodInfo method)
    {
        // Get the actual return type, unwrapping async types
        var returnType = method.ReturnType;

        if (returnType.IsGenericType)
        {
            var genericDef = returnType.GetGenericTypeDefinition();
            if (genericDef == typeof(Task<>) || genericDef == typeof(ValueTask<>))
            {
                // Task<T> and ValueTask<T> are unwrapped one level, so Task<ActionResult<Order>>
                // becomes ActionResult<Order> here and Order after the next step; a non-generic
                // Task is kept and later fails the transformable check.
                returnType = returnType.GetGenericArguments()[0];
            }
        }

        // Unwrap ActionResult<T>
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(ActionResult<>))
        {
            returnType = returnType.GetGenericArguments()[0];
        }

        // Skip IActionResult results
        if (returnType == typeof(IActionResult) || returnType == typeof(ActionResult))
        {
            // Untyped results carry no payload type to document, so the caller leaves the schema
            // unchanged.
            return null;
        }

        return returnType;
    }

    private bool IsTransformableType(Type type)
    {
        // Check if type implements ITransformable
        if (typeof(ITransformable).IsAssignableFrom(type))
            return true;

        // Check if it's a collection of transformable types
        if (IsCollectionType(type))
        {
            // For a generic collection this is its first type argument, so List<Order> is
            // transformable when Order is.
            var elementType = GetCollectionElementType(type);
            return elementType != null && typeof(ITransformable).IsAssignableFrom(elementType);
        }

        return false;
    }

    private bool IsCollectionType(Type type)
    {
        // Strings are enumerable but excluded so they are not treated as character collections.
        return type != typeof(string) && (
               typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ||
               (type.IsGenericType && typeof(System.Collections.Generic.IEnumerable<>).IsAssignableFrom(type.GetGenericTypeDefinition())));
    }

    private Type GetCollectionElementType(Type type)
    {
        // Generic arguments are checked before arrays, so for a generic collection the first type
        // argument is taken as the element type.
        if (type.IsGenericType)
        {
            var genericArgs = type.GetGenericArguments();
            if (genericArgs.Length > 0)
                return genericArgs[0];
        }

        if (type.IsArray)
            return type.GetElementType();

        return null;
    }

    private OpenApiSchema CreateSchemaFromTransformation(
        Type originalType,
        TransformationContext context,
        OperationFilterContext swaggerContext)
    {
        try
        {
            // The scope is disposed when this method returns, including on the path that the catch
            // below handles.
            using var scope = _serviceProvider.CreateScope();
            var transformationService = scope.ServiceProvider.GetService<IModelTransformationService>();

            if (transformationService == null)
            {
                // Fallback: create a basic schema that indicates transformation happens
                return CreateFallbackSchema(originalType, context);
            }

            // Try to create a test instance and apply transformation
            var testInstance = CreateTestInstance(originalType);
            // A type without a usable parameterless constructor, or a collection whose element is
            // not transformable, yields null here.
            if (testInstance == null)
            {
                return CreateFallbackSchema(originalType, context);
            }

            // Apply transformation to get the transformed type structure
            var transformedInstance = transformationService.Transform(testInstance, context);

            // Generate schema based on the transformed instance structure
            if (transformedInstance != testInstance)
            {
                // Reference comparison: a service that changes the instance in place and returns
                // it falls through to the fallback schema.
                return CreateSchemaFromObject(transformedInstance, originalType, context);
            }
        }
        catch (Exception)
        {
            // Ignore transformation errors and continue with fallback
        }

        // Fallback: create a basic schema
        return CreateFallbackSchema(originalType, context);
    }

    private object CreateTestInstance(Type type)
    {
        try
        {
            // For collections, create a test item
            if (IsCollectionType(type))
            {
                var elementType = GetCollectionElementType(type);
                if (elementType != null && typeof(ITransformable).IsAssignableFrom(elementType))
                {
                    // Create a test list with one item
                    var testItem = Activator.CreateInstance(elementType);
                    if (testItem != null)
                    {
                        var listType = typeof(List<>).MakeGenericType(elementType);
                        var testList = Activator.CreateInstance(listType) as System.Collections.IList;
                        testList?.Add(testItem);
                        return testList;
                    }
                }
                return null;
            }

            // For single instances, create a default instance
            return Activator.CreateInstance(type);
        }
        catch
        {
            // Constructor failures, such as a missing parameterless constructor, become null so
            // the caller uses the fallback.
            return null;
        }
    }

    private OpenApiSchema CreateSchemaFromObject(object transformedObject, Type originalType, TransformationContext context)
    {
        // A transformed collection is documented as an array of its transformed items
        if (transformedObject is System.Collections.IEnumerable items and not string && IsCollectionType(originalType))
        {
            // The first transformed item stands for all items, and the element type becomes the
            // original type, so a Data property inside each item maps to the element. An empty
            // result gives an item schema with no properties.
            return new OpenApiSchema
            {
                Type = JsonSchemaType.Array,
                Items = CreateSchemaFromObject(items.Cast<object>().FirstOrDefault(), GetCollectionElementType(originalType) ?? typeof(object), context)
            };
        }

        // Stays empty when the transformed object is null, giving an object schema with no
        // properties.
        var properties = new Dictionary<string, IOpenApiSchema>();

        if (transformedObject != null)
        {
            var objType = transformedObject.GetType();

            // Check if it's an anonymous type (common transformation result)
            if (objType.Name.Contains("AnonymousType"))
            {
                // Anonymous type - analyze its structure but use original type for complex properties
                var anonymousProperties = objType.GetProperties();
                // The anonymous branch is chosen by a match on the type name. Each property name
                // is camel-cased before it becomes a key, so a later property that cases to the
                // same key overwrites an earlier one.
                foreach (var prop in anonymousProperties)
                {
                    var propertyName = ToCamelCase(prop.Name);
                    // Use the original type for complex properties like 'Data'
                    properties[propertyName] = CreatePropertySchemaWithOriginalType(prop, originalType);
                }
            }
            else
            {
                // Regular object - use reflection
                var actualProperties = objType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (var prop in actualProperties)
                {
                    var propertyName = ToCamelCase(prop.Name);
                    // Same mapping as the anonymous branch, limited to public instance properties.
                    properties[propertyName] = CreatePropertySchemaWithOriginalType(prop, originalType);
                }
            }
        }

        // Additional properties are disallowed, unlike the fallback schema, so this schema states
        // the transformed shape as exact.
        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            Description = $"Transformed {originalType.Name} response for context: {context.ContextIdentifier}",
            Properties = properties,
            AdditionalPropertiesAllowed = false
        };
    }

    private OpenApiSchema CreatePropertySchemaWithOriginalType(PropertyInfo property, Type originalType)
    {
        var propertyType = property.PropertyType;
        var propertyName = property.Name;

        // If this is a 'Data' property, use the original type schema
        if (propertyName == "Data" || propertyName == "data")
        {
            // A property named Data or data is documented from the original type's own properties
            // rather than from the value's runtime type. For example, { Data, Count } over Order
            // gives data as Order's fields and count as int32.
            return GenerateSchemaForType(originalType);
        }

        return CreatePropertySchema(propertyType, propertyName);
    }

    private OpenApiSchema GenerateSchemaForType(Type type)
    {
        // Describes one level only: nested complex properties become plain objects through
        // CreatePropertySchema, so cyclic types do not recurse.
        var properties = new Dictionary<string, IOpenApiSchema>();

        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var propertyName = ToCamelCase(prop.Name);
            properties[propertyName] = CreatePropertySchema(prop.PropertyType, prop.Name);
        }

        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            Properties = properties,
            AdditionalPropertiesAllowed = false
        };
    }

    private static string ToCamelCase(string input)
    {
        // Only the first character is lowered, so "CustomerId" becomes "customerId" and "URL"
        // becomes "uRL"; names starting with a lowercase letter or a non-letter are returned
        // unchanged.
        if (string.IsNullOrEmpty(input) || !char.IsUpper(input[0]))
            return input;

        return char.ToLowerInvariant(input[0]) + input.Substring(1);
    }

    /// <summary>
    /// Nullable and non-nullable forms of each listed primitive map to the same schema; unlisted
    /// types such as Guid or enums fall through to a plain object.
    /// </summary>
    private OpenApiSchema CreatePropertySchema(Type propertyType, string propertyName)
    {
        // Handle common types
        if (propertyType == typeof(string))
        {
            return new OpenApiSchema
            {
                Type = JsonSchemaType.String
            };
        }
        if (propertyType == typeof(int) || propertyType == typeof(int?))
        {
            return new OpenApiSchema
            {
                Type = JsonSchemaType.Integer,
                Format = "int32"
            };
        }
        if (propertyType == typeof(long) || propertyType == typeof(long?))
        {
            return new OpenApiSchema
            {
                Type = JsonSchemaType.Integer,
                Format = "int64"
            };
        }
        if (propertyType == typeof(decimal) || propertyType == typeof(decimal?) ||
            propertyType == typeof(double) || propertyType == typeof(double?) ||
            propertyType == typeof(float) || propertyType == typeof(float?))
        {
            return new OpenApiSchema
            {
                Type = JsonSchemaType.Number
            };
        }
        if (propertyType == typeof(bool) || propertyType == typeof(bool?))
        {
            return new OpenApiSchema
            {
                Type = JsonSchemaType.Boolean
            };
        }
        if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?) ||
            propertyType == typeof(DateTimeOffset) || propertyType == typeof(DateTimeOffset?))
        {
            return new OpenApiSchema
            {
                Type = JsonSchemaType.String,
                Format = "date-time"
            };
        }

        // Handle collections
        if (IsCollectionType(propertyType))
        {
            var elementType = GetCollectionElementType(propertyType);
            var arraySchema = new OpenApiSchema
            {
                Type = JsonSchemaType.Array
            };

            if (elementType != null)
            {
                // Element schemas recurse, so List<List<int>> becomes an array of arrays of int32.
                arraySchema.Items = CreatePropertySchema(elementType, propertyName);
            }
            else
            {
                // Reached for non-generic collections that are not arrays, where no element type
                // can be found.
                arraySchema.Items = new OpenApiSchema
                {
                    Type = JsonSchemaType.Object
                };
            }

            return arraySchema;
        }

        // Default for complex objects
        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object
        };
    }

    /// <summary>
    /// Used whenever a concrete transformed shape cannot be obtained; the description carries the
    /// context identifier. Additional properties are allowed so any field the runtime
    /// transformation adds still conforms.
    /// </summary>
    private OpenApiSchema CreateFallbackSchema(Type originalType, TransformationContext context)
    {
        // Create a basic schema that indicates this is a transformed response
        var properties = new Dictionary<string, IOpenApiSchema>
        {
            ["id"] = new OpenApiSchema
            {
                Type = JsonSchemaType.String,
                Description = "Entity identifier"
            }
        };

        // Add context-specific hints
        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            Description = $"Dynamically transformed {originalType.Name} response. Actual structure varies by context: {context.ContextIdentifier}",
            Properties = properties,
            AdditionalPropertiesAllowed = true
        };
    }
}
