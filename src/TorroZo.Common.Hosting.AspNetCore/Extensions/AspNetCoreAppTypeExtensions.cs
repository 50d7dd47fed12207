using System.Diagnostics.CodeAnalysis;
using Asp.Versioning;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.OpenApi;
using TorroZo.Common.Hosting.AspNetCore.Swagger;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Infrastructure;
using TorroZo.Services;
using TorroZo.Restme.RateLimiting.Extensions;
using TorroZo.Restme.RateLimiting.Models;
using TorroZo.Common.Hosting.Formatters;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions;

/// <summary>
/// Extension class for configuring services based on OeAppType in ASP.NET Core applications
/// </summary>

public static class AspNetCoreAppTypeExtensions
{
    /// <summary>
    /// Seamless one-method configuration that provides complete zero artifact setup
    /// Usage: builder.ConfigureOeWebApp<OriginConfig>() - everything is auto-detected!
    /// </summary>
    public static WebApplicationBuilder ConfigureAppTypeServices<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
        T
    >(
        this WebApplicationBuilder builder,
        Infrastructure.IAppConfig appConfig,
        bool enableAuthentication = true,
        Action<TorroZoCorsOptions>? corsOptions = null,
        Action<Configuration.ApiVersioningConfiguration>? apiVersioningOptions = null,
        Action<TorroZo.Restme.RateLimiting.Models.RateLimitOptions>? rateLimitingOptions = null,
        Configuration.UnifiedLifecycleOptions? lifecycleOptions = null)
        where T : class, Infrastructure.IAppConfig
    {
        // Auto-detect everything based on type T
        var appType = OeAppTypeDetection.GetAppType<T>();
        
        // Get logger for debugging
        using var loggingProvider = builder.Services.BuildServiceProvider();
        // This temporary provider holds only the services registered so far and is disposed when
        // the method returns. The logger is null when no ILoggerFactory is registered yet, hence
        // the null checks below.
        var loggerFactory = loggingProvider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();
        var logger = loggerFactory?.CreateLogger(nameof(AspNetCoreAppTypeExtensions));
        
        // Override with options if provided
        var finalCorsOptions = lifecycleOptions?.CorsOptions ?? corsOptions;
        // A non-null value on lifecycleOptions wins over the matching parameter. The parameter is
        // used only when lifecycleOptions, or that property on it, is null.
        var finalApiVersioningOptions = lifecycleOptions?.ApiVersioningOptions ?? apiVersioningOptions;
        var finalRateLimitingOptions = lifecycleOptions?.RateLimitingOptions ?? rateLimitingOptions;
        var finalEnableAuthentication = lifecycleOptions?.EnableAuthentication ?? enableAuthentication;

        // Configure all services upfront for Development/Testing modes
        // This ensures services are registered BEFORE container lockdown
        
        // API Versioning
        if (IsApiApplication(appType))
        {
            // On by default: a null lifecycleOptions or a null flag both enable versioning, and
            // only an explicit false disables it.
            if (lifecycleOptions?.EnableApiVersioning ?? true)
            {
                if (logger != null)
                    logger.LogDebug("🔧 Adding API Versioning services for {AppType}", appType);
                
                if (finalApiVersioningOptions != null)
                {
                    builder.Services.AddTorroZoApiVersioning(finalApiVersioningOptions);
                }
                else
                {
                    // With no caller options, requests without a version resolve to 1.0.
                    builder.Services.AddTorroZoApiVersioning(config =>
                    {
                        config.DefaultMajorVersion = 1;
                        config.DefaultMinorVersion = 0;
                        config.AssumeDefaultVersionWhenUnspecified = true;
                        config.SupportedVersions = new List<string> { "1.0", "2.0" };
                    });
                }
            }
        }

        // Rate Limiting
        if (IsApiApplication(appType))
        {
            // Same default-on rule as versioning: only an explicit false skips rate limiting.
            if (lifecycleOptions?.EnableRateLimiting ?? true)
            {
                if (logger != null)
                    logger.LogDebug("🔧 Adding Rate Limiting services for {AppType}", appType);
                
                if (finalRateLimitingOptions != null)
                {
                    builder.Services.AddRateLimiting(finalRateLimitingOptions);
                }
                else
                {
                    builder.Services.AddRateLimiting();
                }
            }
        }

        // Response Compression
        if (IsApiApplication(appType) && (lifecycleOptions?.EnableResponseCompression ?? true))
        {
            builder.Services.AddResponseCompression(options =>
            {
                options.EnableForHttps = true;
                // Assigning MimeTypes replaces the built-in list, so only these types are
                // compressed.
                options.MimeTypes = new[]
                {
                    "text/plain", "text/html", "text/css", "font/woff2", "application/javascript",
                    "application/json", "application/xml", "text/json", "image/x-icon", "image/png", "image/jpeg", "image/gif"
                };
                // Once any provider is added, the built-in defaults are no longer used, so only
                // gzip and Brotli are offered.
                options.Providers.Add<GzipCompressionProvider>();
                options.Providers.Add<BrotliCompressionProvider>();
                
                // Apply user custom options
                lifecycleOptions?.ResponseCompressionOptions?.Invoke(options);
            });
        }

        // Swagger Documentation
        if (IsApiApplication(appType))
        {
            // Add routing services first
            builder.Services.AddRouting(options =>
            {
                // Stops endpoint routing from throwing when an endpoint carries authorization or
                // CORS metadata but the matching middleware did not run.
                options.SuppressCheckForUnhandledSecurityMetadata = true;
            });

            // Swagger defaults to on, but routing above is registered for every API app either
            // way.
            if (lifecycleOptions?.EnableSwagger ?? true)
            {
                if (logger != null)
                    logger.LogDebug("🔧 Adding Swagger services for {AppType}", appType);
                
                // Use only the advanced swagger method with model transformation support
                builder.Services.AddSwaggerWithModelTransformation(options =>
                {
                    // Use assembly-qualified schema IDs to prevent collisions between identical DTO/Request types across different modular domains
                    options.CustomSchemaIds(type => type.FullName?.Replace("+", "."));

                    // Only a "v1" document is produced, whatever versions the versioning
                    // configuration declares.
                    options.SwaggerDoc("v1", new()
                    {
                        Title = GetApiTitle(appType),
                        Version = "v1",
                        Description = GetApiDescription(appType)
                    });

                    // Only add security definition if not already defined
                    if (!options.SwaggerGeneratorOptions.SecuritySchemes.ContainsKey("Bearer"))
                    {
                        // Skipped when a "Bearer" scheme is already on these options, so an
                        // earlier definition is kept rather than replaced.
                        options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                        {
                            Description = "JWT Authorization header using the Bearer scheme. Example: \"Authorization: Bearer {token}\"",
                            Name = "Authorization",
                            In = ParameterLocation.Header,
                            Type = SecuritySchemeType.Http,
                            Scheme = "bearer",
                            BearerFormat = "JWT"
                        });
                    }

                    // Added unconditionally and without scopes. It applies to every operation and
                    // points at the "Bearer" scheme by name.
                    options.AddSecurityRequirement(doc => new OpenApiSecurityRequirement
                    {
                        [new OpenApiSecuritySchemeReference("Bearer", doc)] = new List<string>()
                    });
                    
                    // Apply user custom options
                    lifecycleOptions?.SwaggerOptions?.Invoke(options);
                }, enableCustomTags: true);
            }
        }

        // Web Framework Configuration
        if (IsWebApplication(appType))
        {
            // Configure form options for file uploads
            builder.Services.Configure<FormOptions>(options =>
            {
                // int.MaxValue is about 2 GB. Kestrel's own request body size limit still applies
                // on top of this.
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue;
            });

            // Configure Kestrel for synchronous I/O support
            builder.Services.Configure<KestrelServerOptions>(options =>
            {
                // Set for both Kestrel and IIS, so synchronous reads and writes work under either
                // host.
                options.AllowSynchronousIO = true;
            });

            // Configure IIS server options for synchronous I/O support
            builder.Services.Configure<Microsoft.AspNetCore.Builder.IISServerOptions>(options =>
            {
                options.AllowSynchronousIO = true;
            });

            // Add HTTP context accessor
            builder.Services.AddHttpClient().AddHttpContextAccessor();
            // Scoped, so each request gets its own tenant context.
            builder.Services.AddScoped<TorroZo.Common.Security.ITenantContext, Security.HttpTenantContext>();

            // Serves GET /metrics; the pipeline's own instance comes from UseMiddleware
            builder.Services.AddSingleton(provider => new Metrics.PrometheusMiddleware(
                _ => Task.CompletedTask, provider.GetRequiredService<ILogger<Metrics.PrometheusMiddleware>>(), provider));

            // Configure MVC controllers
            builder.Services.AddControllers(options =>
            {
                // Add global authorization filter for API applications (Sterling, etc.)
                if (IsApiApplication(appType))
                {
                    // A policy-less AuthorizeFilter requires an authenticated user on every action
                    // that does not opt out with AllowAnonymous. It is added for API apps only.
                    options.Filters.Add(new Microsoft.AspNetCore.Mvc.Authorization.AuthorizeFilter());
                }
                
                // Suppress implicit Required attribute for non-nullable reference types to prevent validation issues
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
                
                // Configure TorroZoJson formatters for API applications
                if (IsApiApplication(appType))
                {
                    // Use TorroZoJson formatters instead of default JSON formatters
                    options.InputFormatters.RemoveType<Microsoft.AspNetCore.Mvc.Formatters.SystemTextJsonInputFormatter>();
                    // Both System.Text.Json formatters are removed first so they cannot handle
                    // JSON ahead of the custom ones.
                    options.OutputFormatters.RemoveType<Microsoft.AspNetCore.Mvc.Formatters.SystemTextJsonOutputFormatter>();
                    
                    // Inserting at index 0 puts these first in selection. Any other formatters
                    // stay registered after them.
                    options.InputFormatters.Insert(0, new TorroZoApiInputFormatter());
                    options.OutputFormatters.Insert(0, new TorroZoApiOutputFormatter());
                }
            });
        }

        // CORS Configuration
        // Configure CORS for all API applications to enable frontend access
        // Web applications (Platform) don't need CORS as they serve their own frontend
        if (IsWebApplication(appType))
        {
            // Configure Authentication for web applications only
            // Services only need authentication infrastructure, not OpenID Connect challenges
            if (finalEnableAuthentication || appType.IsApiApplication())
            {
                // API apps always get authentication. The flag can only switch it off for non-API
                // web apps.
                builder.Services.AddTorroZoAuthentication(appConfig);
            }

            // Configure Authorization for web applications only
            if (finalEnableAuthentication || appType.IsApiApplication())
            {
                // Same condition as authentication, so authorization is never registered without
                // it.
                builder.Services.AddTorroZoAuthorization<T>();
            }

            // Configure CORS for web applications when needed
            // Web applications generally don't need CORS as they serve their own frontend
            if (IsApiApplication(appType) && (lifecycleOptions?.EnableCors ?? true) || finalCorsOptions != null)
            {
                // The condition evaluates as (API app and EnableCors not false) or caller CORS
                // options given. A non-API web app gets CORS only when options are supplied, and
                // finalCorsOptions may still be null here.
                builder.Services.AddTorroZoCors<T>(finalCorsOptions);
            }
        }

        return builder;
    }

    private static bool IsWebApplication(Infrastructure.OeAppType appType)
    {
        return appType.IsWebApplication();
    }

    private static bool IsApiApplication(Infrastructure.OeAppType appType)
    {
        return appType.IsApiApplication();
    }

    private static string GetApiTitle(Infrastructure.OeAppType appType)
    {
        // App types without a case fall back to the generic title. Descriptions below follow the
        // same rule.
        return appType switch
        {
            Infrastructure.OeAppType.Platform => "TorroZo Platform API",
            Infrastructure.OeAppType.Kortex => "TorroZo Kortex API",
            Infrastructure.OeAppType.Obelisk => "TorroZo Obelisk API",
            Infrastructure.OeAppType.Origin => "TorroZo OriginAuth API",
            Infrastructure.OeAppType.Orion => "TorroZo Orion API",
            Infrastructure.OeAppType.Sterling => "TorroZo Sterling API",
            Infrastructure.OeAppType.WebApp => "TorroZo Web API",
            _ => "TorroZo API"
        };
    }

    private static string GetApiDescription(Infrastructure.OeAppType appType)
    {
        return appType switch
        {
            Infrastructure.OeAppType.Platform => "Comprehensive REST API for TorroZo enterprise eCommerce platform",
            Infrastructure.OeAppType.Kortex => "Load balancing and network services API for TorroZo platform",
            Infrastructure.OeAppType.Obelisk => "Authentication and security services API for TorroZo platform",
            Infrastructure.OeAppType.Origin => "Authentication and user management API for TorroZo platform", 
            Infrastructure.OeAppType.Orion => "Application Workflow and Monitoring API for TorroZo platform",
            Infrastructure.OeAppType.Sterling => "Payment processing and financial services API for TorroZo platform",
            Infrastructure.OeAppType.WebApp => "General purpose web API built with TorroZo framework",
            _ => "REST API built with TorroZo framework"
        };
    }
}
