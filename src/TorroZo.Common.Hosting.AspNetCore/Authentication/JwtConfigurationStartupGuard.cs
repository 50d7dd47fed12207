using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace TorroZo.Common.Hosting.AspNetCore.Authentication;

/// <summary>
/// Host-lifecycle fail-fast guard so a bearer-authentication pipeline can never boot without a
/// JWT signing-key source or with signature validation disabled.
/// </summary>
/// <remarks>
/// <para>
/// The guard runs once at application start (<see cref="StartAsync"/>) and throws
/// <see cref="InvalidOperationException"/> — aborting startup and listing the supported trust anchors —
/// when the resolved <see cref="JwtBearerOptions.TokenValidationParameters"/> has no acceptance key.
/// At least one acceptance mechanism must therefore be configured (symmetric secret, JWKS URL, a
/// registered provider, or a ConfigurationManager). The guard also forces
/// <c>ValidateIssuerSigningKey</c> and <c>RequireSignedTokens</c> back to
/// true with a warning when host configuration has disabled either, because disabling them is
/// never operationally necessary and always security-adverse.
/// </para>
/// </remarks>
public sealed class JwtConfigurationStartupGuard : IHostedService
{
    private readonly IOptionsMonitor<JwtBearerOptions> _options;
    private readonly ILogger<JwtConfigurationStartupGuard> _logger;

    /// <summary>
    /// Initializes the guard with the options resolver and logger.
    /// </summary>
    /// <param name="options">Options resolver; the guard validates the resolved <c>Bearer</c> scheme.</param>
    /// <param name="logger">Logger used for configuration-repair warnings.</param>
    public JwtConfigurationStartupGuard(
        IOptionsMonitor<JwtBearerOptions> options,
        ILogger<JwtConfigurationStartupGuard> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Fails fast when no JWT trust anchor is configured; otherwise repairs unsafe validation flags.
    /// </summary>
    /// <param name="cancellationToken">Standard host start cancellation token (unused).</param>
    /// <exception cref="InvalidOperationException">
    /// No issuer-signing key, key list, key resolver, or configuration manager is configured.
    /// </exception>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Only the named options of the default bearer scheme are read, so any other JWT scheme
        // the host registers is not checked here.
        var jwtBearerOptions = _options.Get(JwtBearerDefaults.AuthenticationScheme);
        var parameters = jwtBearerOptions.TokenValidationParameters;
        // The trust-anchor check runs before the flag repairs. A missing key source therefore
        // aborts startup outright instead of logging warnings first, and a null parameters object
        // never reaches the flag reads below.
        if (parameters is null || !HasTrustAnchor(parameters, jwtBearerOptions))
        {
            throw new InvalidOperationException(
                "TorroZo authentication is enabled but no JWT signing key source is configured. "
                + "Configure exactly one trust anchor: 'torrozo:authentication:jwtSecret' (symmetric HS256 "
                + "secret, at least 32 bytes; environment form torrozo__authentication__jwtSecret) OR "
                + "'torrozo:authentication:jwksUrl' (absolute JWKS URL for RS256, e.g. the origin-auth "
                + "/.well-known/jwks.json; environment form torrozo__authentication__jwks_url), a registered "
                + "IJwtSigningKeyProvider implementation, a JwtBearerOptions.ConfigurationManager, or "
                + "post-configure JwtBearerOptions with the host's own keys. Refusing to start: token "
                + "validation must never run without a trust anchor.");
        }

        // Secure-by-default validation flags must not be disabled by host configuration.
        // A host can only disable them on purpose; repair the option and warn so the intent
        // change is visible in logs.
        if (!parameters.ValidateIssuerSigningKey)
        {
            _logger.LogWarning(
                "JwtBearerOptions.TokenValidationParameters.ValidateIssuerSigningKey was disabled by host "
                + "configuration; forcing it to true. A bearer pipeline must always validate the signing key.");
            // This changes the instance the options monitor handed out. The repair holds only
            // while that cached instance is the one used for validation.
            parameters.ValidateIssuerSigningKey = true;
        }

        if (!parameters.RequireSignedTokens)
        {
            _logger.LogWarning(
                "JwtBearerOptions.TokenValidationParameters.RequireSignedTokens was disabled by host "
                + "configuration; forcing it to true. An unsigned token must never be accepted.");
            parameters.RequireSignedTokens = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Presence only: any one of the four sources is enough, and none of them is tested for
    /// usability. A non-null but empty IssuerSigningKeys collection counts as no anchor, because
    /// Any() returns false. A null collection also counts as no anchor, through the
    /// null-conditional.
    /// </summary>
    private static bool HasTrustAnchor(
        TokenValidationParameters parameters,
        JwtBearerOptions jwtBearerOptions) =>
        parameters.IssuerSigningKey is not null
        || parameters.IssuerSigningKeys?.Any() is true
        || parameters.IssuerSigningKeyResolver is not null
        || jwtBearerOptions.ConfigurationManager is not null;
}
