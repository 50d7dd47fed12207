/*
 * Holds the switches and option callbacks of a web application's lifecycle. Every Enable flag
 * starts true, and every Action starts null until a caller sets one to adjust the matching options
 * object.
 */
using Microsoft.AspNetCore.ResponseCompression;
using Swashbuckle.AspNetCore.SwaggerGen;
using TorroZo.Common.Hosting.AspNetCore.Extensions;
using TorroZo.Common.Hosting.AspNetCore.Pipeline;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Restme.RateLimiting.Models;

namespace TorroZo.Common.Hosting.AspNetCore.Configuration;

/// <summary>
/// Options of the web application lifecycle, as handed to ConfigureOeWebApp and InitOeWebAppWithPipeline
/// </summary>
public class UnifiedLifecycleOptions
{
    /// <summary>
    /// ConfigureOeAppWithConfig runs a callback of this type on a fresh DependencyInjectionOptions
    /// before its assembly scan, so classes added to ExcludeServiceTypes are skipped by that scan.
    /// </summary>
    public Action<DependencyInjectionOptions>? DependencyInjectionOptions { get; set; }

    public bool EnableAuthentication { get; set; } = true;

    /// <summary>
    /// AddTorroZoCors runs a callback of this type; if AllowedOrigins is left empty, any origin is
    /// allowed.
    /// </summary>
    public Action<TorroZoCorsOptions>? CorsOptions { get; set; }

    public Action<ApiVersioningConfiguration>? ApiVersioningOptions { get; set; }

    public Action<RateLimitOptions>? RateLimitingOptions { get; set; }

    public bool EnableApiVersioning { get; set; } = true;

    public bool EnableRateLimiting { get; set; } = true;

    public bool EnableResponseCompression { get; set; } = true;

    public Action<ResponseCompressionOptions>? ResponseCompressionOptions { get; set; }

    public bool EnableSwagger { get; set; } = true;

    public Action<SwaggerGenOptions>? SwaggerOptions { get; set; }

    public bool EnableCors { get; set; } = true;

    public Action<UnifiedPipelineBuilder>? ConfigurePipeline { get; set; }
}
