using Asp.Versioning;
using TorroZo.Common.Hosting.AspNetCore.Configuration;

namespace TorroZo.Common.Hosting.AspNetCore.Services;

/// <summary>
/// Service for managing API versioning
/// </summary>
public interface IApiVersioningService
{
    /// <summary>
    /// Gets the default API version configuration
    /// </summary>
    /// <returns>Default API version</returns>
    ApiVersion DefaultVersion { get; }
    
    /// <summary>
    /// Gets the API versioning configuration
    /// </summary>
    /// <returns>API versioning configuration</returns>
    ApiVersioningConfiguration Configuration { get; }
    
    /// <summary>
    /// Checks if a version is supported
    /// </summary>
    /// <param name="version">API version to check</param>
    /// <returns>True if version is supported</returns>
    bool IsVersionSupported(ApiVersion version);
    
    /// <summary>
    /// Gets all supported API versions
    /// </summary>
    /// <returns>List of supported API versions</returns>
    IEnumerable<ApiVersion> GetSupportedVersions();
    
    /// <summary>
    /// Gets the latest API version
    /// </summary>
    /// <returns>Latest API version</returns>
    ApiVersion GetLatestVersion();
    
    /// <summary>
    /// Gets the version information
    /// </summary>
    /// <param name="version">API version</param>
    /// <returns>Version information</returns>
    ApiVersionInfo GetVersionInfo(ApiVersion version);
}
