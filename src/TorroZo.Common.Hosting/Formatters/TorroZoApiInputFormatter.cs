/*
 * Deserializes JSON request bodies with System.Text.Json and turns malformed JSON into a
 * model-state error rather than a thrown exception.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace TorroZo.Common.Hosting.Formatters;

/// <summary>
/// Reads JSON request bodies into the action's parameter (camelCase, case-insensitive)
/// </summary>
public class TorroZoApiInputFormatter : TextInputFormatter
{
    /// <summary>
    /// One shared instance serves every request; the web defaults give camelCase names and
    /// case-insensitive matching, so a body key NAME binds to a Name property.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public TorroZoApiInputFormatter()
    {
        SupportedMediaTypes.Add("application/json");
        SupportedMediaTypes.Add("text/json");
        SupportedEncodings.Add(Encoding.UTF8);
    }

    public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
    {
        try
        {
            var model = await JsonSerializer.DeserializeAsync(context.HttpContext.Request.Body, context.ModelType,
                SerializerOptions, context.HttpContext.RequestAborted);
            return await InputFormatterResult.SuccessAsync(model);
        }
        catch (JsonException exception)
        {
            // The message is stored under the parameter's model name; exceptions other than
            // JsonException are not caught here.
            context.ModelState.TryAddModelError(context.ModelName, exception.Message);
            return await InputFormatterResult.FailureAsync();
        }
    }
}
