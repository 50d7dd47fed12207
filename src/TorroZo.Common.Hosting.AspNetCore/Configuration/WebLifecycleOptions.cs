using TorroZo.Common.Hosting.AspNetCore.Pipeline;
using TorroZo.Common.Hosting.Configuration;

namespace TorroZo.Common.Hosting.AspNetCore.Configuration;

/// <summary>
/// Extended lifecycle options specifically for web applications
/// </summary>
public class WebLifecycleOptions : LifecycleOptions
{
    /// <summary>
    /// Configuration delegate for configuring the application pipeline
    /// </summary>
    public Action<UnifiedPipelineBuilder>? ConfigurePipeline { get; set; }
    
    /// <summary>
    /// Whether to enable CORS
    /// </summary>
    public bool EnableCors { get; set; } = false;
    
    /// <summary>
    /// CORS policy name to use (default: "DefaultCorsPolicy")
    /// </summary>
    public string CorsPolicyName { get; set; } = "DefaultCorsPolicy";
    
    /// <summary>
    /// Whether to enable authentication (default: true - ON by default)
    /// </summary>
    public bool EnableAuthentication { get; set; } = true;
    
    /// <summary>
    /// Whether to enable authorization (default: true - ON by default)
    /// </summary>
    public bool EnableAuthorization { get; set; } = true;
    
    /// <summary>
    /// Whether to enable rate limiting (default: false - OFF by default)
    /// </summary>
    public bool EnableRateLimiting { get; set; } = false;
    
    /// <summary>
    /// Whether to enable HTTPS redirection
    /// </summary>
    public bool EnableHttpsRedirection { get; set; } = true;
    
    /// <summary>
    /// Whether to enable API versioning (default: true - ON by default)
    /// </summary>
    public bool EnableApiVersioning { get; set; } = true;
    
    /// <summary>
    /// Whether to enable Swagger/OpenAPI documentation (default: true - ON by default)
    /// </summary>
    public bool EnableSwagger { get; set; } = true;
    
    /// <summary>
    /// Whether to enable response compression (default: true - ON by default, Brotli + Gzip)
    /// </summary>
    public bool EnableResponseCompression { get; set; } = true;
    
    /// <summary>
    /// Maximum request body size in bytes (default: 100MB) - Kestrel only
    /// </summary>
    public long MaxRequestBodySize { get; set; } = 104857600; // 100MB default
    
    /// <summary>
    /// Request headers timeout in seconds (default: 30s) - Kestrel only
    /// </summary>
    public int RequestHeadersTimeoutSeconds { get; set; } = 30;
    
    /// <summary>
    /// Whether to remove server header from responses - Kestrel only
    /// </summary>
    public bool RemoveServerHeader { get; set; } = true;
    
    /// <summary>
    /// Current environment name (Development, Staging, Production, etc.)
    /// </summary>
    public string EnvironmentName { get; set; } = "Production";
    
    /// <summary>
    /// Custom middleware registration delegates (matches Program.cs custom middleware patterns)
    /// Use this for middleware that needs to be registered with app.UseMiddleware<T>() in specific order
    /// </summary>
    public List<Action<Microsoft.AspNetCore.Builder.WebApplication>> CustomMiddleware { get; set; } = new();
}
