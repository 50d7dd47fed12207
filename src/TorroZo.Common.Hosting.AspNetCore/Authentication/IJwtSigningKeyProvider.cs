using Microsoft.IdentityModel.Tokens;

namespace TorroZo.Common.Hosting.AspNetCore.Authentication;

/// <summary>
/// Resolves the signing keys used to validate bearer tokens, optionally filtered by key id (<c>kid</c>).
/// This is the single production entry point for all non-symmetric (e.g. RS256) signing key
/// resolution in TorroZo; all implementations MUST fail closed.
/// </summary>
/// <remarks>
/// Implementations must return an EMPTY sequence when <paramref name="kid"/> is null/empty or when no
/// key matches - never an arbitrary/unfiltered key list. Even though signature validation succeeds
/// even for a null kid as long as any key verifies it, the caller MUST reject any bearer token
/// that has no <c>kid</c> header at all (a missing kid can never match a JWKS document or key provider), and the runtime still rejects
/// validation if a kid is present but does not resolve to an indexed key.
/// </remarks>
public interface IJwtSigningKeyProvider
{
    /// <summary>
    /// Returns the signing keys that should be used to validate a token with the supplied key id.
    /// </summary>
    /// <param name="token">Raw bearer token (the encrypted or signed token string).</param>
    /// <param name="kid">Key identifier from the token header, or <c>null</c> when unavailable.</param>
    /// <param name="cancellationToken">Cancellation token for the lookup operation.</param>
    /// <returns>
    /// The matching keys, in priority order, or an empty sequence (fail closed) when <paramref name="kid"/>
    /// is null/empty or no key matches. Must never return an arbitrary/unfiltered key list.
    /// </returns>
    Task<IReadOnlyList<SecurityKey>> GetSigningKeysAsync(
        string token,
        string? kid,
        CancellationToken cancellationToken = default);
}
