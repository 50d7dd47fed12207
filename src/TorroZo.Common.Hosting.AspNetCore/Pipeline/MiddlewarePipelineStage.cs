namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Defines the execution order of middleware pipeline stages
/// </summary>
public enum MiddlewarePipelineStage
{
    /// <summary>
    /// Exception handling middleware (first to catch all exceptions)
    /// </summary>
    ExceptionHandling = 100,
    
    /// <summary>
    /// CORS middleware (before routing)
    /// </summary>
    Cors = 200,

    /// <summary>
    /// Routing middleware (required before auth)
    /// </summary>
    Routing = 300,

    /// <summary>
    /// Rate limiting middleware (after routing, before auth)
    /// </summary>
    RateLimiting = 400,

    /// <summary>
    /// Prometheus metrics endpoint and HTTP instrumentation (after routing, before auth, so the
    /// metrics endpoint path is recognized and exempt from authentication/authorization).
    /// </summary>
    Metrics = 450,
    
    /// <summary>
    /// Swagger middleware (before authentication for public access)
    /// </summary>
    Swagger = 500,
    
    /// <summary>
    /// Middleware before authentication (custom middleware)
    /// </summary>
    BeforeAuthentication = 600,
    
    /// <summary>
    /// Authentication middleware
    /// </summary>
    Authentication = 700,
    
    /// <summary>
    /// Middleware after authentication (custom middleware)
    /// </summary>
    AfterAuthentication = 800,
    
    /// <summary>
    /// Authorization middleware
    /// </summary>
    Authorization = 900,
    
    /// <summary>
    /// Middleware after authorization (custom middleware)
    /// </summary>
    AfterAuthorization = 1000,
    
    /// <summary>
    /// Endpoint mapping (must be last)
    /// </summary>
    EndpointMapping = 1100
}
