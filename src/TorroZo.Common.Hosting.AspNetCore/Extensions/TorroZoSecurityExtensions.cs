using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Hosting.AspNetCore.Authentication;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions;

/// <summary>
/// JWT bearer authentication and per-app-type authorization of TorroZo applications
/// </summary>
public static class TorroZoSecurityExtensions
{
    /// <summary>
    /// Adds JWT bearer authentication trusting 'torrozo:authentication:jwtSecret' (HS256),
    /// else the keys of 'torrozo:authentication:jwksUrl', else a registered <see cref="IJwtSigningKeyProvider"/>;
    /// the start is refused when none is configured. Issuer and audience are checked when
    /// 'torrozo:authentication:issuer' and 'torrozo:authentication:audience' are set
    /// </summary>
    public static IServiceCollection AddTorroZoAuthentication(this IServiceCollection services, IAppConfig appConfig)
    {
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
        // The Configure delegate runs when the named options are first resolved, so settings and
        // registered services are read at that point, not during this call.
        services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IConfiguration, IServiceProvider>((options, configuration, provider) =>
            {
                var parameters = options.TokenValidationParameters;
                parameters.ValidateIssuerSigningKey = true;
                parameters.ValidIssuer = configuration["torrozo:authentication:issuer"];
                parameters.ValidAudience = configuration["torrozo:authentication:audience"];
                // An empty issuer or audience turns that check off rather than requiring an empty
                // value.
                parameters.ValidateIssuer = !string.IsNullOrEmpty(parameters.ValidIssuer);
                parameters.ValidateAudience = !string.IsNullOrEmpty(parameters.ValidAudience);

                var jwtSecret = configuration["torrozo:authentication:jwtSecret"];
                var jwksUrl = configuration["torrozo:authentication:jwksUrl"];
                // The precedence is jwtSecret, then jwksUrl, then a registered provider. The early
                // return skips the resolver entirely.
                if (!string.IsNullOrEmpty(jwtSecret))
                {
                    parameters.IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSecret));
                    return;
                }

                // An invalid jwksUrl throws from the provider constructor when the options are
                // resolved. A null TTL keeps the default refresh intervals.
                var keyProvider = !string.IsNullOrEmpty(jwksUrl)
                    ? new JwksSigningKeyProvider(jwksUrl, null, provider.GetRequiredService<ILogger<JwksSigningKeyProvider>>())
                    : provider.GetService<IJwtSigningKeyProvider>();
                if (keyProvider != null)
                {
                    // The resolver is synchronous, so a JWKS fetch or refresh blocks the request
                    // thread until it finishes.
                    parameters.IssuerSigningKeyResolver = (token, _, kid, _) =>
                        keyProvider.GetSigningKeysAsync(token, kid).GetAwaiter().GetResult();
                }
            });
        services.AddHostedService<JwtConfigurationStartupGuard>();
        return services;
    }

    /// <summary>
    /// Adds authorization with the default policy and the policies of the app type's <see cref="TorroZoAuthorizationOptions"/>
    /// </summary>
    public static IServiceCollection AddTorroZoAuthorization<T>(this IServiceCollection services)
        where T : class, IAppConfig
    {
        // The app type comes from the config class name. The policies are built once, here, at
        // registration.
        var torroZoOptions = new TorroZoAuthorizationOptions(OeAppTypeDetection.GetAppType<T>());
        services.AddAuthorization(options =>
        {
            // When DefaultPolicy is null, the framework's default policy stays, which requires an
            // authenticated user.
            if (torroZoOptions.DefaultPolicy != null)
            {
                options.DefaultPolicy = torroZoOptions.DefaultPolicy;
            }

            foreach (var (name, policy) in torroZoOptions.Policies)
            {
                options.AddPolicy(name, policy);
            }
        });
        return services;
    }
}
