using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace TorroZo.Common.Hosting.AspNetCore.Authentication;

/// <summary>
/// Default production signing-key provider. Downloads the JWKS document from the configured URL
/// (absolute <c>http(s)://</c>, e.g. the TorroZo origin-auth <c>/.well-known/jwks.json</c> or a
/// tenant <c>jwks_uri</c>) through the framework's shared document retriever and caches it with
/// bounded-TTL refresh.
/// </summary>
/// <remarks>
/// <para>
/// Fail-closed by construction. Every failure mode - transport error, malformed or empty
/// document, kid miss - surfaces as a thrown exception or an empty key set, never as an
/// accepted token:
/// </para>
/// <list type="bullet">
/// <item><description>fetch/parse failure: <see cref="ConfigurationManager{T}.GetConfigurationAsync"/>
/// throws and the exception propagates to the framework, which rejects the token;</description></item>
/// <item><description>kid miss: an empty set is returned, so validation cannot match any key and
/// the request is rejected (never the whole-key-ring fallback of <see cref="TokenValidationParameters.IssuerSigningKeys"/>);</description></item>
/// <item><description>missing kid on the token header: empty set (a JWKS cannot be matched without
/// a kid, so the token is rejected).</description></item>
/// </list>
/// <para>
/// Observability: every miss requests a refresh (throttled by the refresh interval) and emits a
/// warning log, so a kid mismatch during a rotation converges without a restart.
/// </para>
/// </remarks>
public class JwksSigningKeyProvider : IJwtSigningKeyProvider
{
    private readonly ConfigurationManager<OpenIdConnectConfiguration> _configurationManager;
    private readonly ILogger<JwksSigningKeyProvider> _logger;

    /// <summary>
    /// Creates a provider that downloads and caches the JWKS document at <paramref name="jwksUrl"/>.
    /// </summary>
    /// <param name="jwksUrl">Absolute JWKS URL (<c>http(s)://...</c>); required.</param>
    /// <param name="cacheTtlSeconds">Bound on the JWKS document cache age, in seconds; the automatic
    /// refresh waits at least the framework's five-minute minimum. <c>null</c> or
    /// a non-positive value keeps the framework's default refresh intervals.</param>
    /// <param name="logger">Logger used for diagnostics.</param>
    /// <exception cref="InvalidOperationException"><paramref name="jwksUrl"/> is not an absolute
    /// <c>http(s)://</c> URL.</exception>
    public JwksSigningKeyProvider(string jwksUrl, int? cacheTtlSeconds, ILogger<JwksSigningKeyProvider> logger)
    {
        if (!Uri.TryCreate(jwksUrl, UriKind.Absolute, out var jwksUri)
            || (jwksUri.Scheme != Uri.UriSchemeHttp && jwksUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(
                $"torrozo:authentication:jwksUrl must be an absolute http(s) URL. Received: '{jwksUrl}'.");
        }

        _logger = logger;
        // RequireHttps follows the URL's scheme. If it were left at its default, the retriever
        // would refuse every fetch from an http URL.
        _configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
            jwksUrl,
            new JwksConfigurationRetriever(),
            new HttpDocumentRetriever { RequireHttps = jwksUri.Scheme == Uri.UriSchemeHttps });

        // This warning is logged once per provider instance, not per request.
        if (jwksUri.Scheme != Uri.UriSchemeHttps)
        {
            logger.LogWarning(
                "JWKS URL '{JwksUrl}' does not use HTTPS; signing-key transport is unencrypted. "
                + "Intended for in-cluster or local development endpoints only.",
                jwksUrl);
        }

        // The pattern "is > 0" is false for null, zero and negative values, and all of these keep
        // the framework's default intervals.
        if (cacheTtlSeconds is > 0)
        {
            var ttl = TimeSpan.FromSeconds(cacheTtlSeconds.Value);
            // With 60 seconds, automatic refresh is raised to the five-minute floor while
            // RefreshInterval stays at 60 seconds. With 900 seconds, both intervals are 15
            // minutes.
            _configurationManager.AutomaticRefreshInterval = ttl < BaseConfigurationManager.MinimumAutomaticRefreshInterval
                ? BaseConfigurationManager.MinimumAutomaticRefreshInterval
                : ttl;
            // RefreshInterval is the minimum gap between refreshes triggered by RequestRefresh, so
            // it throttles the refresh on a kid miss.
            _configurationManager.RefreshInterval = ttl;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SecurityKey>> GetSigningKeysAsync(
        string token,
        string? kid,
        CancellationToken cancellationToken = default)
    {
        // Fetch/parse failure: the exception propagates and the token path rejects the token
        // (fail closed). The cause is logged on the way out.
        OpenIdConnectConfiguration configuration;
        try
        {
            // The document is served from cache between refreshes. Only the first call or an
            // expired cache downloads it.
            configuration = await _configurationManager.GetConfigurationAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "JWT signing key source is unreachable; the request will fail closed. "
                + "Exception: {ExceptionType}: {Message}",
                exception.GetType().FullName,
                exception.Message);
            // Wrapping the error as a signing-key-not-found exception lets validation treat it as
            // a key failure. The inner exception keeps the original cause.
            throw new SecurityTokenSignatureKeyNotFoundException(
                "The JWT signing key source could not be reached. The request fails closed.",
                exception);
        }

        // A null kid and an empty kid are handled the same way.
        if (string.IsNullOrEmpty(kid))
        {
            // JWKS documents cannot be matched without a kid; reject and converge on it.
            _logger.LogWarning(
                "Bearer token without a 'kid' header cannot be matched against the JWKS document; failing closed.");
            // Repeated tokens without a kid cannot trigger a fetch each time, because
            // RefreshInterval throttles the request.
            _configurationManager.RequestRefresh();
            return Array.Empty<SecurityKey>();
        }

        // The kid is compared exactly and case-sensitively. If several keys share the kid, all of
        // them are returned and validation tries each.
        var matching = configuration.SigningKeys.Where(k => k.KeyId == kid).ToList();
        if (matching.Count == 0)
        {
            // Key rotation race: ask for a refresh for the runtime-driven retry window and fail
            // closed. The empty overload never falls back to the whole key ring, so the miss
            // cannot authorize the token.
            _logger.LogWarning(
                "Bearer token 'kid' does not match any key in the JWKS document; failing closed. kid={Kid}",
                kid);
            _configurationManager.RequestRefresh();
            return Array.Empty<SecurityKey>();
        }

        return matching;
    }
}

/// <summary>
/// Builds an <see cref="OpenIdConnectConfiguration"/> whose <see cref="BaseConfiguration.SigningKeys"/>
/// are the keys of a downloaded JWKS document. Used by the framework's automatic management of the
/// <see cref="JwksSigningKeyProvider"/> configuration manager (default retriever path).
/// </summary>
internal sealed class JwksConfigurationRetriever : IConfigurationRetriever<OpenIdConnectConfiguration>
{
    /// <summary>
    /// Only SigningKeys is filled in. Issuer, endpoints and the other metadata of the configuration
    /// stay empty.
    /// </summary>
    public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(
        string address,
        IDocumentRetriever retriever,
        CancellationToken cancel)
    {
        var json = await retriever.GetDocumentAsync(address, cancel);
        // Malformed JSON throws here and reaches the caller through GetConfigurationAsync.
        var jsonWebKeySet = new JsonWebKeySet(json);

        var configuration = new OpenIdConnectConfiguration();
        // Only keys the set reports as signing keys are copied. A set with none gives an empty key
        // list, which makes every kid a miss.
        foreach (var key in jsonWebKeySet.GetSigningKeys())
        {
            configuration.SigningKeys.Add(key);
        }

        return configuration;
    }
}
