/*
 * Tests of JWT bearer authentication and authorization: a shared secret with optional issuer and
 * audience, keys fetched from a JWKS endpoint or from a registered IJwtSigningKeyProvider, refusal
 * to start without any key source, and role, scope and permission policies. Tokens come from
 * TestHost.Token, signed either with the test secret or with one RSA key pair whose key id is set
 * per test.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Hosting.AspNetCore.Authentication;
using Xunit;

namespace TorroZo.Tests;

public class SecurityTests
{
    /// <summary>
    /// One key pair serves all tests: its public half is published as a JWK set and its private
    /// half signs the tokens.
    /// </summary>
    private static readonly RSA Rsa = RSA.Create(2048);

    /// <summary>
    /// The same RSA key under different key ids, so only the kid decides whether a token is
    /// accepted.
    /// </summary>
    private static SecurityKey RsaKey(string? kid) => new RsaSecurityKey(Rsa) { KeyId = kid };

    [Fact]
    public async Task TokenSignedWithTheSecretIsLetInAndAnotherKeyIsNot()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>();
        // A key of the required length that is not the configured secret, so only the signature
        // check can fail.
        var otherKey = new SymmetricSecurityKey("another-secret-of-at-least-thirty-two-bytes"u8.ToArray());

        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe", TestHost.Token())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetAsync("/probe", TestHost.Token(otherKey))).StatusCode);
        // Issuer and audience are set next to the secret, so tokens must also carry matching iss
        // and aud claims; a mismatch in either one gives 401.
        await using var bound = await TestHost.StartAsync<TorroZoApiServiceConfig>([$"--torrozo:authentication:jwtSecret={TestHost.Secret}",
            "--torrozo:authentication:issuer=origin", "--torrozo:authentication:audience=tests"]);
        Assert.Equal(HttpStatusCode.OK, (await bound.GetAsync("/probe", TestHost.Token("iss=origin", "aud=tests"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bound.GetAsync("/probe", TestHost.Token("iss=origin", "aud=other"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bound.GetAsync("/probe", TestHost.Token("iss=other", "aud=tests"))).StatusCode);
    }

    [Fact]
    public async Task JwksKeysAreMatchedByKid()
    {
        // false exports only the public modulus and exponent.
        var parameters = Rsa.ExportParameters(false);
        // A JWK set with one RS256 signing key under kid k1; n and e are base64url encoded, as JWK
        // requires.
        var jwks = JsonSerializer.Serialize(new
        {
            keys = new[]
            {
                new { kty = "RSA", use = "sig", alg = "RS256", kid = "k1",
                      n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) }
            }
        });
        // A separate Kestrel app on a free port serves the JWK set.
        await using var jwksServer = WebApplication.Create();
        jwksServer.Urls.Add("http://127.0.0.1:0");
        jwksServer.MapGet("/jwks.json", () => Results.Content(jwks, "application/json"));
        await jwksServer.StartAsync();
        // Once the app has started, Urls holds the bound address with the real port in place of 0.
        var jwksUrl = jwksServer.Urls.Single() + "/jwks.json";

        // Only jwksUrl is given, with no secret, so keys must come from the endpoint.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(
            [$"--torrozo:authentication:jwksUrl={jwksUrl}"]);

        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe", TestHost.Token(RsaKey("k1")))).StatusCode);
        // k2 is not in the set and a token without a kid matches no key, so both are refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetAsync("/probe", TestHost.Token(RsaKey("k2")))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetAsync("/probe", TestHost.Token(RsaKey(null)))).StatusCode);
        // Empty args give no key source settings, so the registered JwksSigningKeyProvider is the
        // only source.
        await using var cached = await TestHost.StartAsync<TorroZoApiServiceConfig>([], builder => builder.Services.AddSingleton<IJwtSigningKeyProvider>(
            provider => new JwksSigningKeyProvider(jwksUrl, 60, provider.GetRequiredService<ILogger<JwksSigningKeyProvider>>())));
        Assert.Equal(HttpStatusCode.OK, (await cached.GetAsync("/probe", TestHost.Token(RsaKey("k1")))).StatusCode);
    }

    [Fact]
    public async Task RegisteredKeyProviderSuppliesTheKeys()
    {
        // With empty args, the registered provider alone is enough for the service to start and
        // accept a k1 token.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>([],
            builder => builder.Services.AddSingleton<IJwtSigningKeyProvider>(new SingleKeyProvider(RsaKey("k1"))));

        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe", TestHost.Token(RsaKey("k1")))).StatusCode);
    }

    [Fact]
    public async Task StartIsRefusedWithoutTrustAnchor()
    {
        // Empty args remove TestHost's default secret, and neither a provider nor a JWKS URL is
        // set.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TestHost.StartAsync<TorroZoApiServiceConfig>([]));

        Assert.Contains("no JWT signing key source is configured", refused.Message);
    }

    [Fact]
    public async Task PoliciesOfTheAppTypeAreEnforced()
    {
        // Each host takes its policies from its app type; the admin route is tried on 1.0 and the
        // config route on 1.1.
        await using var v10 = await TestHost.StartAsync<ApiServiceV1_0Config>();
        await using var v11 = await TestHost.StartAsync<ApiServiceV1_1Config>();

        // No token gives 401, a valid token without the role gives 403, and the GlobalAdmin role
        // gives 200.
        Assert.Equal(HttpStatusCode.Unauthorized, (await v10.GetAsync("/probe/admin")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await v10.GetAsync("/probe/admin", TestHost.Token())).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await v10.GetAsync("/probe/admin", TestHost.Token("role=GlobalAdmin"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await v11.GetAsync("/probe/config", TestHost.Token())).StatusCode);
        // A scopes claim of config:read:* satisfies the ConfigRead policy.
        Assert.Equal(HttpStatusCode.OK, (await v11.GetAsync("/probe/config", TestHost.Token("scopes=config:read:*"))).StatusCode);
    }

    [Fact]
    public async Task RequiredPermissionsAreMatchedAnyOrAll()
    {
        await using var service = await TestHost.StartAsync<PlatformConfig>();

        // Permissions are permission claims, one claim for each value.
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetAsync("/probe/permission/one")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await service.GetAsync("/probe/permission/one", TestHost.Token())).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe/permission/one", TestHost.Token("permission=a"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe/permission/any", TestHost.Token("permission=b"))).StatusCode);
        // All needs both a and b, so b alone is refused with 403 while Any accepts it.
        Assert.Equal(HttpStatusCode.Forbidden, (await service.GetAsync("/probe/permission/all", TestHost.Token("permission=b"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe/permission/all",
            TestHost.Token("permission=a", "permission=b"))).StatusCode);
    }

    /// <summary>
    /// Hands out its one key only when the token's kid equals the key id, and an empty list
    /// otherwise.
    /// </summary>
    private sealed class SingleKeyProvider(SecurityKey key) : IJwtSigningKeyProvider
    {
        public Task<IReadOnlyList<SecurityKey>> GetSigningKeysAsync(string token, string? kid, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<SecurityKey>>(kid == key.KeyId ? [key] : []);
    }
}
