/*
 * Wraps each JSON answer in a {success, data, error, errorCode, timestamp} envelope unless the
 * endpoint carries BypassApiOutputFormatterAttribute, then writes it with System.Text.Json.
 * Success depends only on the status code already set on the response. On success, data first goes
 * through the optional transformation service, which chooses a shape from the endpoint's context
 * identifier.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.WebUtilities;
using TorroZo.Common.Hosting.AspNetCore.Attributes;
using TorroZo.Common.Hosting.AspNetCore.Swagger;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.Hosting.Formatters;

/// <summary>
/// Writes JSON answers in the TorroZo envelope <c>{success, data, error, errorCode, timestamp}</c>,
/// transforming the data for the endpoint's context where the transformation service can
/// </summary>
public class TorroZoApiOutputFormatter : TextOutputFormatter
{
    private readonly ILogger<TorroZoApiOutputFormatter>? _logger;
    private readonly IModelTransformationService? _transformationService;
    private readonly JsonSerializerOptions _serializerOptions;

    /// <summary>
    /// Without a transformation service, Transform hands data back unchanged, so the envelope
    /// carries the raw result.
    /// </summary>
    public TorroZoApiOutputFormatter()
        : this(null, null, null)
    {
    }

    public TorroZoApiOutputFormatter(
        ILogger<TorroZoApiOutputFormatter>? logger,
        IModelTransformationService? transformationService,
        JsonSerializerOptions? serializerOptions)
    {
        _logger = logger;
        _transformationService = transformationService;
        _serializerOptions = serializerOptions ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
        SupportedMediaTypes.Add("application/json");
        SupportedMediaTypes.Add("text/json");
        SupportedMediaTypes.Add("application/problem+json");
        SupportedEncodings.Add(Encoding.UTF8);
    }

    public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding selectedEncoding)
    {
        var httpContext = context.HttpContext;
        var endpoint = httpContext.GetEndpoint();
        var body = context.Object;
        if (endpoint?.Metadata.GetMetadata<BypassApiOutputFormatterAttribute>() == null)
        {
            var statusCode = httpContext.Response.StatusCode;
            // Example: 200 and 302 count as success; 404 gives success false and errorCode "404".
            var success = statusCode < 400;
            // On failure, a string result moves into error and data becomes null; any other
            // failure object, such as ProblemDetails, stays in data and also supplies the error
            // text.
            body = new
            {
                success,
                data = success ? Transform(context.Object, httpContext, endpoint) : context.Object is string ? null : context.Object,
                error = success ? null : GetErrorMessage(context.Object, statusCode),
                errorCode = success ? null : statusCode.ToString(),
                timestamp = DateTime.UtcNow
            };
        }

        // When the envelope is bypassed and the action returned null, body is null and is
        // serialized as object; for everything else the runtime type is used, so the anonymous
        // envelope's members are written.
        await JsonSerializer.SerializeAsync(httpContext.Response.Body, body, body?.GetType() ?? typeof(object),
            _serializerOptions, httpContext.RequestAborted);
    }

    private object? Transform(object? data, HttpContext httpContext, Endpoint? endpoint)
    {
        if (data == null || _transformationService == null)
            return data;

        // The action's [TransformedResponse] context, else METHOD:/route-template
        var contextIdentifier = endpoint?.Metadata.GetMetadata<TransformedResponseAttribute>()?.ContextIdentifier;
        // Example: GET on template customers/{customerId} gives method GET and
        // "/customers/{customerId}"; trimming the leading slash and adding one back makes
        // templates with or without it give the same identifier.
        var transformationContext = !string.IsNullOrEmpty(contextIdentifier)
            ? TransformationContext.Create(contextIdentifier)
            : TransformationContext.CreateForEndpoint(
                httpContext.Request.Method,
                "/" + (endpoint as RouteEndpoint)?.RoutePattern.RawText?.TrimStart('/'),
                endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>()?.ControllerName);

        // The service decides for each model and context; when it declines, the original object is
        // serialized.
        if (!_transformationService.CanTransform(data, transformationContext))
            return data;

        _logger?.LogDebug("Transforming {Type} for {Context}", data.GetType().Name, transformationContext.ContextIdentifier);
        return _transformationService.Transform(data, transformationContext);
    }

    private static string? GetErrorMessage(object? value, int statusCode)
    {
        // A string result is used as it is; ProblemDetails gives Detail, else Title; anything
        // else, null included, gives the status's reason phrase, such as "Not Found" for 404.
        return value switch
        {
            string message => message,
            ProblemDetails problem => problem.Detail ?? problem.Title,
            _ => ReasonPhrases.GetReasonPhrase(statusCode)
        };
    }
}
