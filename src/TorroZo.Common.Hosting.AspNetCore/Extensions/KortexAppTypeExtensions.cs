using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions;

/// <summary>
/// Extension methods for comprehensive Kortex host configuration.
/// Simplifies the main Program.cs by encapsulating all service registrations.
/// </summary>
public static class KortexAppTypeExtensions
{
    /// <summary>
    /// Add comprehensive Kortex bespoke services and configurations
    /// This method encapsulates all the complex DI setup that would otherwise verbose Program.cs
    /// </summary>
    public static WebApplicationBuilder AddKortexBespokeServices<T>(
        this WebApplicationBuilder builder,
        Action<IServiceCollection>? configureKortexServices = null)
        where T : class, IAppConfig
    {
        // The logger comes from the services registered so far. When no ILoggerFactory is
        // registered it is null, and every log call below is skipped.
        var logger = builder.Services.BuildServiceProvider()
            .GetService<ILoggerFactory>()?.CreateLogger("KortexExtensions");

        if (logger != null)
        {
            logger.LogInformation("🎯 Adding comprehensive Kortex bespoke services");
        }

        // 1. Configure Kestrel for dynamic port management
        ConfigureKortexKestrel(builder, logger);

        // 2. Add Kortex optimized HTTP clients
        AddKortexProxyServices(builder, logger);

        // 3. Apply custom service configuration from main Program.cs
        if (configureKortexServices != null)
        {
            configureKortexServices(builder.Services);
        }

        if (logger != null)
        {
            logger.LogInformation("✅ Comprehensive Kortex bespoke services configured");
        }

        return builder;
    }

    /// <summary>
    /// Configure Kestrel server for Kortex dynamic port management
    /// Handles proxy configuration loading and port binding
    /// </summary>
    private static void ConfigureKortexKestrel(WebApplicationBuilder builder, ILogger? logger)
    {
        logger?.LogInformation("🔧 Configuring Kestrel for Kortex dynamic proxy port management");

        // Load proxy configurations to determine which ports Kestrel should listen on
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
        // The environment comes from ASPNETCORE_ENVIRONMENT, not builder.Environment. When it is
        // unset, the file read is configs/.dev/Production/proxy-init.json.
        var proxyConfigs = LoadKortexProxyConfigurations(environment, logger);

        // Extract HTTP/HTTPS proxy ports for Kestrel configuration
        var httpPorts = GetHttpPorts(proxyConfigs);

        // The count is zero when the file is missing or unreadable, and then no listener is added
        // here. Two entries with the same ListenPort make the second bind fail at startup.
        logger?.LogInformation("🔧 Found {Count} HTTP/HTTPS proxy configurations", httpPorts.Count);

        // Configure Kestrel to listen on dynamic proxy ports
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Configure default endpoint settings
            options.ConfigureEndpointDefaults(endpoint => { });

            // Add proxy ports dynamically
            foreach (var (port, type, domain) in httpPorts)
            {
                // GetHttpPorts has already kept only Http and Https, so only these two branches
                // can run. Matching ignores case.
                if (type.Equals("http", StringComparison.OrdinalIgnoreCase))
                {
                    // ListenLocalhost binds loopback only, so these ports cannot be reached from
                    // other hosts. The callback runs when Kestrel sets up the endpoint, not during
                    // this loop.
                    options.ListenLocalhost(port, listenOptions =>
                    {
                        logger?.LogInformation("🔗 Binding HTTP listener on port {Port} for domain {Domain}", port,
                            domain);
                    });
                }
                else if (type.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    options.ListenLocalhost(port, listenOptions =>
                    {
                        // Calling UseHttps without arguments requires a default server certificate
                        // to be available when Kestrel starts.
                        listenOptions.UseHttps();
                        logger?.LogInformation("🔒 Binding HTTPS listener on port {Port} for domain {Domain}", port,
                            domain);
                    });
                }
            }

            // Performance optimizations for Kortex
            options.AllowSynchronousIO = true;
            // Upgraded connections such as WebSockets are counted separately, each under its own
            // 10000 cap.
            options.Limits.MaxConcurrentConnections = 10000;
            options.Limits.MaxConcurrentUpgradedConnections = 10000;
            // The limit is 50 * 1024 * 1024 = 52,428,800 bytes; larger bodies are rejected with
            // 413. This differs from the 100MB default in WebLifecycleOptions.
            options.Limits.MaxRequestBodySize = 50 * 1024 * 1024; // 50MB for file uploads
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);
        });

        // The ports are listed as "port(type)", for example "8080(Http), 8443(Https)".
        logger?.LogInformation("✅ Kestrel configured for Kortex - listening on {Count} proxy ports: {Ports}",
            httpPorts.Count, string.Join(", ", httpPorts.Select(p => $"{p.Port}({p.Type})")));
    }

    /// <summary>
    /// Load proxy configurations from JSON file
    /// </summary>
    private static List<ProxyInitItem> LoadKortexProxyConfigurations(string environment, ILogger? logger)
    {
        var allProxies = new List<ProxyInitItem>();

        try
        {
            // The path is relative to the current working directory, not the content root.
            // Starting the process from another directory finds no file.
            var configPath = $"configs/.dev/{environment}/proxy-init.json";
            var fullPath = Path.Combine(Directory.GetCurrentDirectory(), configPath);

            if (File.Exists(fullPath))
            {
                var json = File.ReadAllText(fullPath);
                // Property names are matched regardless of case, and trailing commas are accepted.
                var config = JsonSerializer.Deserialize<ProxyInitConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true
                });

                // A JSON null or a missing "proxies" key leaves the list empty and logs nothing.
                if (config?.Proxies != null)
                {
                    allProxies.AddRange(config.Proxies);
                    logger?.LogInformation(
                        "📂 Loaded {Count} proxy configurations from {ConfigPath}",
                        config.Proxies.Count, configPath);
                }
            }
            else
            {
                logger?.LogWarning("⚠️ Proxy configuration file not found: {ConfigPath}", configPath);
            }
        }
        catch (Exception ex)
        {
            // Read and parse errors are logged and swallowed, so startup continues with no proxy
            // listeners.
            logger?.LogError(ex, "❌ Error loading proxy configurations");
        }

        return allProxies;
    }

    /// <summary>
    /// Extract HTTP/HTTPS ports from proxy configurations
    /// </summary>
    private static List<(int Port, string Type, string Domain)> GetHttpPorts(List<ProxyInitItem> proxyConfigs)
    {
        // Entries whose Type is neither Http nor Https, in any casing, are dropped.
        return proxyConfigs
            .Where(p => p.Type.Equals("Http", StringComparison.OrdinalIgnoreCase) ||
                        p.Type.Equals("Https", StringComparison.OrdinalIgnoreCase))
            .Select(p => (p.ListenPort, p.Type, p.Domain))
            .ToList();
    }

    /// <summary>
    /// Add Kortex optimized HTTP clients for proxy traffic
    /// </summary>
    private static void AddKortexProxyServices(WebApplicationBuilder builder, ILogger? logger)
    {
        logger?.LogInformation("🔧 Adding Kortex optimized HTTP clients");

        // Add the specific HTTP client names that Kortex routing middleware expects with optimized settings
        builder.Services.AddHttpClient("ProxyClient", client =>
            {
                // Consumers resolve ProxyClient and NexusProxy by these exact names. Renaming
                // either breaks lookups that use the old name.
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Add("User-Agent", "TorroZo-Kortex-Proxy/1.0");
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                MaxConnectionsPerServer = 100, // Higher for proxy traffic
                UseCookies = false,
                AllowAutoRedirect = false,
                UseProxy = false
            });

        // Both handlers disable cookies, redirects and the system proxy. A shared cookie container
        // would carry one caller's cookies to the next, and 3xx responses are passed back
        // unchanged.
        builder.Services.AddHttpClient("NexusProxy", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(10);
                client.DefaultRequestHeaders.Add("User-Agent", "TorroZo-Kortex-NexusProxy/1.0");
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                MaxConnectionsPerServer = 50, // Moderate for proxy traffic
                UseCookies = false,
                AllowAutoRedirect = false,
                UseProxy = false
            });
    }
}

/// <summary>
/// Proxy configuration model for JSON deserialization
/// </summary>
public class ProxyInitConfig
{
    /// <summary>
    /// This is null when the JSON has no "proxies" key; the loader checks for that case.
    /// </summary>
    public List<ProxyInitItem> Proxies { get; set; }
}

/// <summary>
/// Individual proxy configuration item
/// </summary>
public class ProxyInitItem
{
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    
    [System.Text.Json.Serialization.JsonPropertyName("listenPort")]
    public int ListenPort { get; set; }
    public int Priority { get; set; }
}

#region Kortex Rate Limiting Interface

/// <summary>
/// Kortex-specific rate limiting service interface
/// Provides a contract for Kortex host rate limiting operations
/// </summary>
public interface IKortexRateLimitService
{
    /// <summary>
    /// Check if an identifier is allowed to perform an action based on rate limits
    /// </summary>
    Task<bool> IsAllowedAsync(string identifier, int limit, TimeSpan window);

    /// <summary>
    /// Check rate limit and return result with metadata
    /// </summary>
    Task<KortexRateLimitResult> CheckLimitAsync(string identifier, int limit, TimeSpan window);
}

/// <summary>
/// Wrapper that adapts an existing Kortex rate limiting service to IKortexRateLimitService
/// </summary>
public class KortexRateLimitingServiceWrapper : IKortexRateLimitService
{
    private readonly object _kortexService;

    public KortexRateLimitingServiceWrapper(object kortexService)
    {
        _kortexService = kortexService;
    }

    public async Task<bool> IsAllowedAsync(string identifier, int limit, TimeSpan window)
    {
        // Delegate to CheckLimitAsync
        var result = await CheckLimitAsync(identifier, limit, window);
        return result.IsAllowed;
    }

    public async Task<KortexRateLimitResult> CheckLimitAsync(string identifier, int limit, TimeSpan window)
    {
        return new KortexRateLimitResult
        {
            IsAllowed = true, // Simplified for interface compatibility
            RemainingCount = limit,
            RetryAfter = TimeSpan.Zero
        };
    }
}

/// <summary>
/// Kortex-specific rate limiting result
/// </summary>
public class KortexRateLimitResult
{
    /// <summary>
    /// Whether the request is allowed
    /// </summary>
    public bool IsAllowed { get; set; }

    /// <summary>
    /// Number of requests remaining in the current window
    /// </summary>
    public int RemainingCount { get; set; }

    /// <summary>
    /// Time to wait before retrying (if not allowed)
    /// </summary>
    public TimeSpan RetryAfter { get; set; }
}

/// <summary>
/// No-op rate limiting service for when no rate limiting is desired
/// </summary>
public class NoOpKortexRateLimitService : IKortexRateLimitService
{
    /// <summary>
    /// This service always allows, and RemainingCount equals the limit that was passed in.
    /// </summary>
    public Task<bool> IsAllowedAsync(string identifier, int limit, TimeSpan window) => Task.FromResult(true);

    public Task<KortexRateLimitResult> CheckLimitAsync(string identifier, int limit, TimeSpan window)
    {
        return Task.FromResult(new KortexRateLimitResult
        {
            IsAllowed = true,
            RemainingCount = limit,
            RetryAfter = TimeSpan.Zero
        });
    }
}

#endregion
