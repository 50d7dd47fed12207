using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using TorroZo.Services.ModelTransformation;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.Hosting.AspNetCore.Swagger;

/// <summary>
/// Enhanced Swagger operation filter that shows actual transformed response structures
/// for endpoints decorated with TransformedResponseAttribute. Responses are wrapped
/// in the standard ResponseMessageWrapper structure with success, data, error, and timestamp fields.
/// </summary>
public class ModelTransformationSchemaFilter : IOperationFilter
{
    private readonly IServiceProvider _serviceProvider;
    
    public ModelTransformationSchemaFilter(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Get transformation attributes from both method and controller
        var methodAttributes = context.MethodInfo.GetCustomAttributes<TransformedResponseAttribute>();
        var controllerAttributes = context.MethodInfo.DeclaringType?.GetCustomAttributes<TransformedResponseAttribute>() ?? Enumerable.Empty<TransformedResponseAttribute>();
        
        // Method attributes come first and DistinctBy keeps the first per status code, so a
        // method-level attribute overrides the controller-level one for the same code.
        var allAttributes = methodAttributes.Concat(controllerAttributes).DistinctBy(attribute => attribute.StatusCode).ToList();
        
        if (!allAttributes.Any())
            return;

        // Any exception while handling one operation is swallowed, so a failure here never stops
        // the rest of the document from generating.
        try
        {
            // If IModelTransformationService is not registered, the filter does nothing and
            // responses keep their generated schemas and descriptions.
            var transformationService = _serviceProvider.GetService<IModelTransformationService>();
            if (transformationService == null)
                return;

            // Special handling for dynamic anonymous objects that can't be sampled:
            if (context?.MethodInfo?.DeclaringType?.Name?.Contains("Statistics") == true || 
                context?.MethodInfo?.Name?.Contains("GetHorizontalAvatarStats") == true)
            {
                // For dynamic anonymous objects, replace the schema with a generic object
                operation.Responses["200"] = new OpenApiResponse
                {
                    Description = "Success",
                    Content = new Dictionary<string, OpenApiMediaType>
                    {
                        ["application/json"] = new OpenApiMediaType
                        {
                            Schema = new OpenApiSchema
                            {
                                Type = JsonSchemaType.Object,
                                Description = "Dynamic response object"
                            }
                        }
                    }
                };
                // Returning here skips every attribute. No status code on these operations gets
                // the transformation note, and their 200 response is replaced even if it was not
                // declared.
                return;
            }

            foreach (var attribute in allAttributes)
            {
                ProcessTransformedResponse(operation, context, attribute, transformationService);
            }
        }
        catch
        {
            // Graceful degradation - don't fail Swagger generation
        }
    }

    private void ProcessTransformedResponse(
        OpenApiOperation operation,
        OperationFilterContext context,
        TransformedResponseAttribute attribute,
        IModelTransformationService transformationService)
    {
        string statusCode = attribute.StatusCode.ToString();

        // Only responses already declared on the operation are decorated. An attribute for an
        // undeclared status code adds nothing.
        if (!operation.Responses.ContainsKey(statusCode))
            return;

        // Generate context identifier for transformation
        string contextIdentifier = !string.IsNullOrEmpty(attribute.ContextIdentifier) 
            ? attribute.ContextIdentifier 
            : GenerateContextIdentifier(context);

        // Without an explicit ContextIdentifier, the operation's method, controller and action
        // name are used. The same identifier is shown in the description note below.
        var transformationContext = TransformationContext.Create(contextIdentifier);
        
        // Create sample object for transformation and schema generation
        object? sampleObject = CreateSampleObject(attribute.OriginalType);
        
        // When ShowTransformedStructure is false, the generated schema is left alone but the
        // description note is still appended.
        if (attribute.ShowTransformedStructure)
        {
            try
            {
                // Apply transformation to sample object if it's transformable
                var transformedSample = sampleObject;
                // The transformation runs on a sample built with default property values. If there
                // is no sample, or the sample is not transformable, its untransformed form is
                // used.
                if (sampleObject != null && transformationService.CanTransform(sampleObject, transformationContext))
                {
                    var transformed = transformationService.Transform(sampleObject, transformationContext);
                    if (transformed != null)
                    {
                        transformedSample = transformed;
                    }
                }
                
                // Generate actual transformed schema for the sample object
                var transformedSchema = CreateResponseMessageSchema(transformedSample ?? sampleObject, context)
                    ?? CreateResponseMessageSchemaForType(attribute.OriginalType, context);
                
                if (transformedSchema != null)
                {
                    // If the response has no application/json entry, this indexer throws. The
                    // catch then retries with the type-based schema, and a second throw is
                    // swallowed in Apply.
                    operation.Responses[statusCode].Content["application/json"].Schema = transformedSchema;
                }
            }
            catch
            {
                // Fallback: try to generate schema from original type
                var fallbackSchema = CreateResponseMessageSchemaForType(attribute.OriginalType, context);
                if (fallbackSchema != null)
                {
                    operation.Responses[statusCode].Content["application/json"].Schema = fallbackSchema;
                }
            }
        }

        // Add detailed transformation information
        string originalDesc = operation.Responses[statusCode].Description ?? "";
        // Appended once per matching attribute, so the original description is kept ahead of the
        // note.
        string transformationInfo = $" [**Note**: Response is transformed by ModelTransformer (Context: {contextIdentifier}) ]";
        operation.Responses[statusCode].Description = originalDesc + transformationInfo;
    }

    /// <summary>
    /// Creates a ResponseMessageWrapper-based schema for the transformed response
    /// </summary>
    private OpenApiSchema? CreateResponseMessageSchema(object? transformedData, OperationFilterContext context)
    {
        // Generate schema from actual transformed object
        var dataSchema = GenerateSchemaFromObject(transformedData, context, new HashSet<Type>(), 0);
        
        // Null means the sample could not be reflected, for example a null sample. The caller then
        // falls back to the type-based schema.
        if (dataSchema == null)
            return null;
            
        return CreateResponseMessageWrapper(dataSchema);
    }

    /// <summary>
    /// Creates a ResponseMessageWrapper schema using the original type
    /// </summary>
    private OpenApiSchema? CreateResponseMessageSchemaForType(Type dataType, OperationFilterContext context)
    {
        try
        {
            var dataSchema = context.SchemaGenerator.GenerateSchema(dataType, context.SchemaRepository);
            
            if (dataSchema != null)
            {
                return CreateResponseMessageWrapper(dataSchema);
            }
            
            return null;
        }
        catch
        {
            // Final fallback - create basic wrapper with generic data
            var basicDataSchema = new OpenApiSchema
            {
                Type = JsonSchemaType.Object,
                Description = $"Response data of type {dataType.Name}"
            };
            
            return CreateResponseMessageWrapper(basicDataSchema);
        }
    }

    /// <summary>
    /// Creates the standard ResponseMessageWrapper schema structure
    /// </summary>
    private OpenApiSchema CreateResponseMessageWrapper(IOpenApiSchema dataSchema)
    {
        // Only "data" varies between operations. The other four fields describe the fixed envelope
        // every wrapped response shares.
        var properties = new Dictionary<string, IOpenApiSchema>
        {
            ["success"] = new OpenApiSchema 
            { 
                Type = JsonSchemaType.Boolean, 
                Description = "Indicates if the request was successful" 
            },
            ["data"] = dataSchema,
            ["error"] = new OpenApiSchema 
            { 
                Type = JsonSchemaType.String, 
                Description = "Error message (null for successful responses)"
            },
            ["errorCode"] = new OpenApiSchema 
            { 
                Type = JsonSchemaType.String, 
                Description = "Error code (null for successful responses)"
            },
            ["timestamp"] = new OpenApiSchema 
            { 
                Type = JsonSchemaType.String, 
                Format = "date-time",
                Description = "Response timestamp"
            }
        };

        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            Properties = properties,
            AdditionalPropertiesAllowed = false,
            Description = "Standard TorroZo API response wrapper with data"
        };
    }

    private string GenerateContextIdentifier(OperationFilterContext context, string? suffix = null)
    {
        string httpMethod = context.ApiDescription.HttpMethod?.ToUpperInvariant() ?? "GET";
        // For example, POST on OrdersController.GetById gives "POST:Orders.GetById". A null HTTP
        // method is reported as GET.
        string controllerName = context.MethodInfo.DeclaringType?.Name?.Replace("Controller", "") ?? "Unknown";
        string methodName = context.MethodInfo.Name;

        string baseIdentifier = $"{httpMethod}:{controllerName}.{methodName}";
        if (!string.IsNullOrEmpty(suffix))
        {
            baseIdentifier += "." + suffix;
        }

        return baseIdentifier;
    }

    /// <summary>
    /// Creates a sample object for schema generation and transformation
    /// </summary>
    private object? CreateSampleObject(Type type)
    {
        try
        {
            // For collections
            if (type.IsGenericType)
            {
                var genericDef = type.GetGenericTypeDefinition();
                // IEnumerable<> and List<> both sample as a List<>. DataCollection<> and
                // BaseEntityCollection<> are created as their own type and filled through their
                // Add method.
                if (genericDef == typeof(List<>) || genericDef == typeof(IEnumerable<>) || 
                    genericDef == typeof(TorroZo.DataCollection<>) || genericDef == typeof(TorroZo.BaseEntityCollection<>))
                {
                    var elementType = type.GetGenericArguments()[0];
                    
                    // Try to create a sample of the element type
                    var listType = typeof(List<>).MakeGenericType(elementType);
                    var list = Activator.CreateInstance(listType);
                    
                    // Recursing handles nested collections. If the element has no sample, for
                    // example a type with no parameterless constructor, an empty List<> is
                    // returned even for the two collection types.
                    var sampleElement = CreateSampleObject(elementType);
                    if (sampleElement != null && list != null)
                    {
                        // Add sample item to the list
                        var addMethod = listType.GetMethod("Add");
                        addMethod?.Invoke(list, new[] { sampleElement });
                        
                        // Return the proper collection type if it's a known collection type
                        if (genericDef == typeof(TorroZo.DataCollection<>))
                        {
                            var dataCollection = Activator.CreateInstance(type);
                            if (dataCollection != null)
                            {
                                var dataCollectionAddMethod = type.GetMethod("Add");
                                dataCollectionAddMethod?.Invoke(dataCollection, new[] { sampleElement });
                                return dataCollection;
                            }
                        }
                        else if (genericDef == typeof(TorroZo.BaseEntityCollection<>))
                        {
                            var entityCollection = Activator.CreateInstance(type);
                            if (entityCollection != null)
                            {
                                var entityCollectionAddMethod = type.GetMethod("Add");
                                entityCollectionAddMethod?.Invoke(entityCollection, new[] { sampleElement });
                                return entityCollection;
                            }
                        }
                    }
                    
                    return list;
                }
            }
            
            // For simple types, create instance with default values
            if (type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(type);
            }
            
            // For value types, return default
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Generates schema directly from an object instance (handles transformed objects)
    /// </summary>
    private OpenApiSchema? GenerateSchemaFromObject(object? obj, OperationFilterContext context, HashSet<Type> visitedTypes, int depth)
    {
        try
        {
            // A null obj throws here and the catch returns null.
            var objType = obj.GetType();
            
            // Prevent infinite recursion
            if (visitedTypes.Contains(objType) || depth > 5)
            {
                return new OpenApiSchema 
                { 
                    Type = JsonSchemaType.Object,
                    Description = depth > 5 ? "Max depth reached for " + objType.Name : "Circular reference to " + objType.Name
                };
            }

            // Check if this is an anonymous type (common for JSON transformations)
            if (objType.IsAnonymousType() || !objType.IsClass)
            {
                // For anonymous types and primitives, create a simple object schema
                visitedTypes.Add(objType);
                try
                {
                    return GenerateSchemaFromAnonymousObject(obj, visitedTypes, depth + 1);
                }
                finally
                {
                    // Removed after the call so only the current path counts. The same type in
                    // sibling branches is not reported as circular.
                    visitedTypes.Remove(objType);
                }
            }

            // For regular classes, use the schema generator
            return context.SchemaGenerator.GenerateSchema(objType, context.SchemaRepository) as OpenApiSchema;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Generates schema manually for anonymous objects and dynamic types
    /// </summary>
    private OpenApiSchema? GenerateSchemaFromAnonymousObject(object obj, HashSet<Type> visitedTypes, int depth)
    {
        var properties = new Dictionary<string, IOpenApiSchema>();
        
        // One throwing getter ends the loop. Properties read before it stay in the schema.
        try
        {
            foreach (var prop in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = prop.GetValue(obj);
                var propertySchema = GenerateSchemaFromValue(value, prop.PropertyType, visitedTypes, depth);
                
                if (propertySchema != null)
                {
                    properties[ToCamelCase(prop.Name)] = propertySchema;
                }
            }
        }
        catch
        {
            // If property access fails, create empty object
        }

        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            Properties = properties,
            AdditionalPropertiesAllowed = true
        };
    }

    /// <summary>
    /// Generates schema from a runtime value
    /// </summary>
    private OpenApiSchema? GenerateSchemaFromValue(object? value, Type propertyType, HashSet<Type> visitedTypes, int depth)
    {
        // A null value has no runtime type to inspect, so it is documented as a string.
        if (value == null)
        {
            return new OpenApiSchema { Type = JsonSchemaType.String };
        }

        // The runtime type is matched by its simple name, so a property declared as object holding
        // an int is documented as an integer.
        var valueType = value.GetType();
        
        // Handle common primitive types
        return valueType.Name switch
        {
            nameof(String) => new OpenApiSchema { Type = JsonSchemaType.String },
            nameof(Int32) => new OpenApiSchema { Type = JsonSchemaType.Integer, Format = "int32" },
            nameof(Int64) => new OpenApiSchema { Type = JsonSchemaType.Integer, Format = "int64" },
            nameof(Decimal) => new OpenApiSchema { Type = JsonSchemaType.Number, Format = "decimal" },
            nameof(Double) => new OpenApiSchema { Type = JsonSchemaType.Number, Format = "double" },
            nameof(Boolean) => new OpenApiSchema { Type = JsonSchemaType.Boolean },
            nameof(DateTime) => new OpenApiSchema { Type = JsonSchemaType.String, Format = "date-time" },
            _ => valueType.IsClass && !visitedTypes.Contains(valueType) && depth < 5
                ? GenerateSchemaFromAnonymousObject(value, visitedTypes, depth + 1)
                : new OpenApiSchema { Type = JsonSchemaType.Object, Description = "Complex type: " + valueType.Name }
        };
    }

    /// <summary>
    /// Converts PascalCase to camelCase for property names
    /// </summary>
    private static string ToCamelCase(string str)
    {
        // For example, "UserId" becomes "userId" and "ID" becomes "iD". Names that are empty or
        // already start lowercase are returned as they are.
        if (string.IsNullOrEmpty(str) || char.IsLower(str[0]))
            return str;
        
        return char.ToLowerInvariant(str[0]) + str.Substring(1);
    }
}

/// <summary>
/// Type helpers for schema generation
/// </summary>
public static class TypeExtensions
{
    /// <summary>
    /// Checks if a type is a compiler-generated anonymous type
    /// </summary>
    public static bool IsAnonymousType(this Type type)
    {
        return type.Name.StartsWith("<>f__AnonymousType", StringComparison.Ordinal);
    }
}

/// <summary>
/// Extension methods for Swagger configuration with ModelTransformation support
/// </summary>
public static class SwaggerExtensions
{
    /// <summary>
    /// Adds Swagger with enhanced ModelTransformation support
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configure">Optional Swagger configuration</param>
    /// <param name="enableCustomTags">If true, applies the CustomTagsOperationFilter so that controller-level [Tags] attributes drive Swagger tag groups.</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddSwaggerWithModelTransformation(
        this IServiceCollection services,
        Action<SwaggerGenOptions>? configure = null,
        bool enableCustomTags = true)
    {
        services.AddSwaggerGen(options =>
        {
            // Enable annotations
            options.EnableAnnotations();

            // Add our enhanced filters
            options.DocumentFilter<TransformationDocumentFilter>();
            // Operation filters run in registration order, so the tag filter, added last, replaces
            // any tags the earlier filters set.
            options.OperationFilter<TransformationAwareOperationFilter>();
            options.OperationFilter<ModelTransformationSchemaFilter>();
            options.SchemaFilter<TransformedSchemaFilter>();

            if (enableCustomTags)
            {
                options.OperationFilter<CustomTagsOperationFilter>();
            }
            
            // Configure to show all HTTP methods
            options.DocInclusionPredicate((_, apiDesc) =>
            {
                // Actions without an HTTP method constraint have a null method and are left out of
                // the document.
                var httpMethod = apiDesc.HttpMethod?.ToUpperInvariant();
                return httpMethod switch
                {
                    "GET" or "PUT" or "POST" or "HEAD" or "DELETE" or "PATCH" or "OPTIONS" => true,
                    _ => false
                };
            });

            // Apply additional configuration before our defaults
            configure?.Invoke(options);

            // Only set default document if no v1 doc configured yet
            if (!options.SwaggerGeneratorOptions.SwaggerDocs.ContainsKey("v1"))
            {
                // This runs after configure, so a caller-supplied "v1" document is kept and this
                // default is only a fallback.
                options.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "TorroZo API",
                    Version = "v1",
                    Description = "API with ModelTransformation support for dynamic response structures"
                });
            }

            // Include XML comments if available
            var xmlFiles = Directory.GetFiles(AppContext.BaseDirectory, "*.xml");
            foreach (var xmlFile in xmlFiles)
            {
                try
                {
                    // Every .xml file in the base directory is tried, and files that fail to load
                    // are skipped. Controller-level XML summaries are not used for tag
                    // descriptions.
                    options.IncludeXmlComments(xmlFile, includeControllerXmlComments: false);
                }
                catch
                {
                    // Skip invalid XML files
                }
            }

            // Ensure operation IDs are unique and descriptive (after user config)
            if (options.SwaggerGeneratorOptions.OperationIdSelector == null)
            {
                // Set only when configure did not choose a selector. For example,
                // OrdersController.GetById becomes "OrdersController_GetById", keeping the
                // Controller suffix.
                options.CustomOperationIds(apiDesc =>
                {
                    if (!apiDesc.TryGetMethodInfo(out var methodInfo))
                        return null;
                    return methodInfo.DeclaringType?.Name + "_" + methodInfo.Name;
                });
            }
        });

        return services;
    }

    /// <summary>
    /// Adds ModelTransformation schema filter and schema filter to an existing Swagger configuration (minimal integration)
    /// </summary>
    /// <param name="options">Swagger generation options</param>
    /// <returns>Swagger options for chaining</returns>
    public static SwaggerGenOptions AddModelTransformationSupport(this SwaggerGenOptions options)
    {
        // Registers only the transformation filters. Tags, document inclusion and operation IDs
        // stay with the caller's own configuration.
        options.OperationFilter<ModelTransformationSchemaFilter>();
        options.SchemaFilter<TransformedSchemaFilter>();
        return options;
    }
}

/// <summary>
/// Schema filter that adds a transformation note to transformable types
/// </summary>
public class TransformedSchemaFilter : ISchemaFilter
{
    public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
    {
        if (IsTransformableType(context.Type))
        {
            // The note is appended, so any description from XML comments or other filters stays
            // ahead of it.
            schema.Description = schema.Description + "\n\n*Note: This response may be transformed based on context and user permissions.*";
        }
    }

    /// <summary>
    /// Checks if a type is transformable
    /// </summary>
    private static bool IsTransformableType(Type type)
    {
        // ITransformable counts anywhere in the hierarchy, but the attribute counts only when
        // declared on the type itself, since inherit is false.
        return typeof(ITransformable).IsAssignableFrom(type) || 
               type.GetCustomAttributes(typeof(TransformedResponseAttribute), false).Any();
    }
}
