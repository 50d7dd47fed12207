using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions;

public class TorroZoAuthorizationOptions
{
    /// <summary>
    /// Represents an extensible options class for configuring authorization policies 
    /// within the hosting application framework.
    /// </summary>
    /// <remarks>
    /// This class provides flexibility to define a default authorization policy 
    /// (e.g., <see cref="DefaultPolicy"/>) or to register custom authorization policies 
    /// via the <see cref="Policies"/> dictionary. It is typically used in configuring 
    /// application-wide security behavior based on the application type.
    /// </remarks>
    public AuthorizationPolicy? DefaultPolicy { get; set; }
    public Dictionary<string, AuthorizationPolicy> Policies { get; set; } = new();

    /// <summary>
    /// Defaults are seeded here from the app type, so AddPolicy calls made after construction can
    /// overwrite them by name.
    /// </summary>
    public TorroZoAuthorizationOptions( OeAppType appType )
    {
        ConfigureAppTypeDefaults( appType );
    }

    private void ConfigureAppTypeDefaults( OeAppType appType )
    {
        // App types without a case get no defaults: DefaultPolicy stays null and Policies stays
        // empty.
        switch ( appType )
        {
            case OeAppType.ApiServiceV1_0:
                var restfulPolicy = new AuthorizationPolicyBuilder()
                    .AddAuthenticationSchemes( "Bearer" )
                    .RequireAuthenticatedUser()
                    .Build();

                // The same instance is both the default and "torrozoPolicy", so endpoints with no
                // named policy and endpoints naming it get the same Bearer check.
                DefaultPolicy = restfulPolicy;
                Policies[ "torrozoPolicy" ] = restfulPolicy;
                Policies[ "PlatformRole_GlobalAdmin" ] = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireRole( "GlobalAdmin" )
                    .Build();
                break;

            case OeAppType.ApiServiceV1_1:
                // This case sets no DefaultPolicy. RequireClaim compares claim values by exact
                // ordinal match, so the asterisk must appear literally in the claim value.
                Policies[ "ConfigRead" ] = new AuthorizationPolicyBuilder()
                    .RequireClaim( "scopes", "config:read:*" )
                    .Build();
                Policies[ "ConfigWrite" ] = new AuthorizationPolicyBuilder()
                    .RequireClaim( "scopes", "config:write:*" )
                    .Build();
                break;

            case OeAppType.PlatformApiService:
                Policies[ "GlobalAdmin" ] = new AuthorizationPolicyBuilder()
                    .RequireRole( "global_admin" )
                    .Build();
                Policies[ "SuperAdmin" ] = new AuthorizationPolicyBuilder()
                    .RequireRole( "super_admin" )
                    .Build();
                // Listing several roles in one RequireRole passes when the user has any one of
                // them.
                Policies[ "Admin" ] = new AuthorizationPolicyBuilder()
                    .RequireRole( "global_admin", "super_admin" )
                    .Build();
                Policies[ "User" ] = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .Build();
                break;

            case OeAppType.TenantApiService:
                var cashierPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .AddAuthenticationSchemes( "OeCoreJWT", "Basic" )
                    .Build();
                // Only this default lists "OeCoreJWT" and "Basic"; the named policies below set no
                // schemes of their own.
                DefaultPolicy = cashierPolicy;

                Policies[ "RequireAdminRole" ] = new AuthorizationPolicyBuilder()
                    .RequireRole( "Admin" )
                    .Build();
                Policies[ "RequireMerchantUser" ] = new AuthorizationPolicyBuilder()
                    .RequireClaim( "MerchantId" )
                    .Build();
                break;
        }
    }

    /// <summary>
    /// Adds a custom authorization policy to the collection of defined policies.
    /// </summary>
    /// <param name="name">The unique name of the authorization policy to add.</param>
    /// <param name="policy">The authorization policy to associate with the specified name.</param>
    /// <returns>The current instance of <see cref="TorroZoAuthorizationOptions"/> for chaining.</returns>
    public TorroZoAuthorizationOptions AddPolicy( string name, AuthorizationPolicy policy )
    {
        // Indexer assignment replaces an existing entry with the same name, including a built-in
        // default, instead of throwing.
        Policies[ name ] = policy;
        return this;
    }

    /// <summary>
    /// Adds a custom authorization policy to the collection of defined policies using provided configuration delegate.
    /// </summary>
    /// <param name="name">The unique name of the authorization policy to add.</param>
    /// <param name="configurePolicy">A delegate used to configure the authorization policy.</param>
    /// <returns>The current instance of <see cref="TorroZoAuthorizationOptions"/> for chaining.</returns>
    public TorroZoAuthorizationOptions AddPolicy(
        string name,
        Action<AuthorizationPolicyBuilder> configurePolicy )
    {
        // The builder starts with no requirements, and Build throws if the delegate adds none.
        var builder = new AuthorizationPolicyBuilder();
        configurePolicy( builder );
        Policies[ name ] = builder.Build();
        return this;
    }
}
