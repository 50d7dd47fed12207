using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions;

/// <summary>
/// Origins that the default CORS policy allows
/// </summary>
public class TorroZoCorsOptions
{
    /// <summary>
    /// Allowed origins; when empty, any origin is allowed
    /// </summary>
    public List<string> AllowedOrigins { get; set; } = new();
}

public static class TorroZoCorsExtensions
{
    /// <summary>
    /// Adds the 'DefaultCorsPolicy' CORS policy: the configured origins (any when none), any header and method
    /// </summary>
    public static IServiceCollection AddTorroZoCors<T>(this IServiceCollection services, Action<TorroZoCorsOptions>? configure)
        where T : class, IAppConfig
    {
        var corsOptions = new TorroZoCorsOptions();
        configure?.Invoke(corsOptions);
        services.AddCors(options => options.AddPolicy("DefaultCorsPolicy", policy =>
        {
            if (corsOptions.AllowedOrigins.Count > 0)
            {
                policy.WithOrigins(corsOptions.AllowedOrigins.ToArray());
            }
            else
            {
                policy.AllowAnyOrigin();
            }

            policy.AllowAnyHeader().AllowAnyMethod();
        }));
        return services;
    }
}
