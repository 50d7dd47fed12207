/*
 * Integration tests that start a service through TestHost and check cross-cutting features over
 * HTTP: Prometheus-style metrics, gzip compression, CORS preflight, tenant claims, rate limiting
 * and API versioning. Each test starts its own host with TestHost.StartAsync, sends requests
 * through RunningApp and disposes the host with await using, so hosts are never shared between
 * tests. The last test builds ApiVersioningService directly, without a host, to check how
 * configured version strings are read and ordered.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Asp.Versioning;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.AspNetCore.Configuration;
using TorroZo.Common.Hosting.AspNetCore.Services;
using TorroZo.Restme.RateLimiting.Extensions;
using Xunit;

namespace TorroZo.Tests;

public class FeatureTests
{
    [Fact]
    public async Task MetricsAreServedWithoutToken()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>();
        // An unauthenticated request goes through before the metrics are read; its answer is not
        // checked.
        await service.GetAsync("/probe");

        var response = await service.GetAsync("/metrics");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // This is the content type of the Prometheus text exposition format; the metrics route
        // needs no token.
        Assert.Equal("text/plain; version=0.0.4; charset=utf-8", response.Content.Headers.ContentType!.ToString());
        Assert.Contains("torrozo_uptime_seconds ", await response.Content.ReadAsStringAsync());
        // The local zone is switched to one far from UTC and the uptime is read again. A service
        // started moments ago must still report between 0 and 3600 seconds, while a New York
        // offset of four or five hours is 14400 seconds or more, well past the bound.
        var timeZone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // ClearCachedData drops the cached local zone, so TimeZoneInfo.Local reads the new TZ
        // value.
        TimeZoneInfo.ClearCachedData();
        try
        {
            var metrics = await (await service.GetAsync("/metrics")).Content.ReadAsStringAsync();
            // The trailing space in the prefix keeps other series whose names merely start with
            // torrozo_uptime_seconds from matching, and Single requires exactly one such line.
            var uptime = metrics.Split('\n').Single(line => line.StartsWith("torrozo_uptime_seconds "));
            // A sample line is the name, a space and the value, so field 1 holds the seconds.
            Assert.InRange(double.Parse(uptime.Split(' ')[1]), 0, 3600);
        }
        finally
        {
            // The previous TZ is put back, with null removing the variable if it was unset, and
            // the cache is cleared again so later tests see the original zone.
            Environment.SetEnvironmentVariable("TZ", timeZone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task JsonAnswersAreCompressed()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>();
        var token = TestHost.Token();

        // gzip is asked for on this request only, and the answer must name gzip as its single
        // content encoding.
        var response = await service.SendAsync(HttpMethod.Get, "/probe/plain", token,
            request => request.Headers.AcceptEncoding.ParseAdd("gzip"));

        Assert.Equal("gzip", Assert.Single(response.Content.Headers.ContentEncoding));
        // The decompressed body must equal the body of the same request sent without
        // Accept-Encoding.
        using var reader = new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress));
        Assert.Equal(await service.GetStringAsync("/probe/plain", token), await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task CorsAnswersPreflightOnlyWhenEnabled()
    {
        // One host turns CORS on and the other keeps the default, so the same preflight can be
        // compared on both.
        await using var enabled = await TestHost.StartAsync<TorroZoApiServiceConfig>(options: options => options.EnableCors = true);
        await using var disabled = await TestHost.StartAsync<TorroZoApiServiceConfig>();
        // A preflight is an OPTIONS request carrying Origin and Access-Control-Request-Method; it
        // is sent without a token.
        static void Preflight(HttpRequestMessage request)
        {
            request.Headers.Add("Origin", "http://frontend.test");
            request.Headers.Add("Access-Control-Request-Method", "GET");
        }

        var allowed = await enabled.SendAsync(HttpMethod.Options, "/probe", configure: Preflight);
        var refused = await disabled.SendAsync(HttpMethod.Options, "/probe", configure: Preflight);

        // The enabled host answers with the wildcard origin as its single value, and the disabled
        // host sends no Access-Control-Allow-Origin header at all.
        Assert.Equal("*", Assert.Single(allowed.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task TenantContextReadsTheTokenClaims()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>();

        // Claims are given as type=value pairs; TestHost.Token adds the subject user-1, which the
        // service reports as userId.
        var tenant = JsonDocument.Parse(await service.GetStringAsync("/probe/tenant",
            TestHost.Token("tenant_id=acme", "role=Cashier"))).RootElement.GetProperty("data");
        // A token without tenant_id gives a tenant context whose isValid is false.
        var noTenant = JsonDocument.Parse(await service.GetStringAsync("/probe/tenant",
            TestHost.Token())).RootElement.GetProperty("data");

        Assert.Equal("acme", tenant.GetProperty("tenantId").GetString());
        Assert.Equal("user-1", tenant.GetProperty("userId").GetString());
        Assert.Equal("Cashier", tenant.GetProperty("roles")[0].GetString());
        Assert.True(tenant.GetProperty("isValid").GetBoolean());
        Assert.False(noTenant.GetProperty("isValid").GetBoolean());
        // PostConfigure runs after the service's own JwtBearer setup, so turning MapInboundClaims
        // off here keeps claim types as written in the token, such as role, instead of mapped
        // ones.
        await using var unmapped = await TestHost.StartAsync<TorroZoApiServiceConfig>(services: builder => builder.Services
            .PostConfigure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, options => options.MapInboundClaims = false));
        var roles = JsonDocument.Parse(await unmapped.GetStringAsync("/probe/tenant",
            TestHost.Token("role=Cashier", "role=Clerk"))).RootElement.GetProperty("data").GetProperty("roles");
        // Both role claims reach the roles array, in token order.
        Assert.Equal(["Cashier", "Clerk"], roles.EnumerateArray().Select(role => role.GetString()));
    }

    [Fact]
    public async Task RequestsPastThePermitLimitAreRefusedForApiServicesOnly()
    {
        // Two permits per five-minute window; the window is long enough not to reset during the
        // test, so the third request is over the limit.
        static void Limit(WebApplicationBuilder builder) => builder.Services.AddRateLimiting(options =>
        {
            options.PermitLimit = 2;
            options.Window = TimeSpan.FromMinutes(5);
        });
        await using var api = await TestHost.StartAsync<TorroZoApiServiceConfig>(services: Limit);
        // The same limit is registered on an Origin service to show that it does not apply there.
        await using var origin = await TestHost.StartAsync<OriginConfig>(services: Limit);
        var token = TestHost.Token();

        var answers = new List<HttpStatusCode>();
        for (var request = 0; request < 3; request++)
            answers.Add((await api.GetAsync("/probe", token)).StatusCode);
        // GetStringAsync asserts 200 on each call, so all three Origin requests must get through.
        for (var request = 0; request < 3; request++)
            await origin.GetStringAsync("/probe", token);

        // Requests 1 and 2 use up the two permits and request 3 gets 429.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.TooManyRequests], answers);
    }

    [Fact]
    public async Task ApiVersionsAreRoutedToTheirActions()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>();
        var token = TestHost.Token();
        // Reads the data string out of the service's JSON answer; GetStringAsync fails the test on
        // any status but 200.
        async Task<string?> Data(string path) =>
            JsonDocument.Parse(await service.GetStringAsync(path, token)).RootElement.GetProperty("data").GetString();

        // With no api-version in the query the default 1.0 is used, which reaches One.
        Assert.Equal("one:1.0", await Data("/versioned"));
        Assert.Equal("two:2.0", await Data("/versioned/two?api-version=2.0"));
        // Version 3.0 is declared on no controller, so the request is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.GetAsync("/versioned/two?api-version=3.0", token)).StatusCode);
        var versions = service.App.Services.GetRequiredService<IApiVersioningService>();
        Assert.Equal(["1.0", "2.0"], versions.GetSupportedVersions().Select(version => version.ToString()));
        Assert.Equal(new ApiVersion(2, 0), versions.GetLatestVersion());
        var info = versions.GetVersionInfo(new ApiVersion(1, 0));
        Assert.True(info.IsDefault && info.IsSupported && !info.IsLatest);
    }

    [Fact]
    public void UnreadableVersionsAreDroppedAndTheDefaultIsAdded()
    {
        // Built directly from a configuration, outside any host.
        var versions = new ApiVersioningService(new ApiVersioningConfiguration
        {
            DefaultMajorVersion = 1,
            DefaultMinorVersion = 5,
            SupportedVersions = ["2.0", "latest", "1", "1.10"]
        });

        // "latest" cannot be read and is dropped, "1" is read as 1.0, the default 1.5 from major 1
        // and minor 5 is added, and the list is ordered by number, so 1.10 with minor 10 comes
        // after 1.5.
        Assert.Equal(["1.0", "1.5", "1.10", "2.0"], versions.GetSupportedVersions().Select(version => version.ToString()));
        // A version outside the list, such as 3.0, is reported as not supported.
        Assert.False(versions.GetVersionInfo(new ApiVersion(3, 0)).IsSupported);
    }
}
