using Asp.Versioning;
using TorroZo.Common.Hosting.AspNetCore.Configuration;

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
            var config = new ApiVersioningConfiguration();
            configureAction(config);
            return services.AddTorroZoApiVersioning(config);
        }

        /// <summary>
        /// Gets API version information from the current request
        /// </summary>
        public static Asp.Versioning.ApiVersion? GetRequestedApiVersion(this HttpContext context)
        {
            return context.ApiVersioningFeature().RequestedApiVersion;
        }
    }
}
