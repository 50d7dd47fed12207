using Asp.Versioning;
using TorroZo.Common.Hosting.AspNetCore.Configuration;
using TorroZo.Common.Hosting.AspNetCore.Services;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions
{
    /// <summary>
    /// Extensions for configuring API versioning in TorroZo ASP.NET Core applications
    /// </summary>
    public static partial class ApiVersioningExtensions
    {
        /// <summary>
        /// Adds API versioning services to the service collection
        /// </summary>
        public static IServiceCollection AddTorroZoApiVersioning(
            this IServiceCollection services,
            Action<ApiVersioningConfiguration> configureAction)
        {
            // configureAction runs against a fresh ApiVersioningConfiguration, so any property it
            // leaves alone keeps that type's default. A null configureAction throws here.
            var config = new ApiVersioningConfiguration();
            configureAction(config);
            return services.AddTorroZoApiVersioning(config);
        }

        /// <summary>
        /// Adds API versioning services with the given configuration
        /// </summary>
        public static IServiceCollection AddTorroZoApiVersioning(
            this IServiceCollection services,
            ApiVersioningConfiguration configuration)
        {
            // This exact instance is registered, so later changes to it are visible to anything
            // that resolves it.
            services.AddSingleton(configuration);
            services.AddSingleton<IApiVersioningService, ApiVersioningService>();
            services.AddApiVersioning(options =>
            {
                // Example: DefaultMajorVersion 1 and DefaultMinorVersion 0 give version 1.0.
                options.DefaultApiVersion = new ApiVersion(configuration.DefaultMajorVersion, configuration.DefaultMinorVersion);
                options.AssumeDefaultVersionWhenUnspecified = configuration.AssumeDefaultVersionWhenUnspecified;
                // Always on. Asp.Versioning then adds the supported and deprecated version headers
                // to responses.
                options.ReportApiVersions = true;
            }).AddMvc();
            return services;
        }

        /// <summary>
        /// Gets API version information from the current request
        /// </summary>
        public static Asp.Versioning.ApiVersion? GetRequestedApiVersion(this HttpContext context)
        {
            // RequestedApiVersion is null when the request carried no version.
            return context.ApiVersioningFeature().RequestedApiVersion;
        }
    }
}
