/*
 * Starts a service on a background run task and returns once the host has started, and mints
 * signed tokens and sends requests for the tests. StartAsync adds a pipeline callback that
 * completes a TaskCompletionSource on ApplicationStarted; RunningApp then keeps the app and the
 * run task, sends requests through the test client, and on dispose stops the app and waits for the
 * run to end.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Hosting.AspNetCore;
using TorroZo.Common.Hosting.AspNetCore.Configuration;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Tests;

/// <summary>
/// Starts services the way a Program.cs does, through OeWebApp.RunAsync (or OeHybridApp), on the test server
/// </summary>
public static class TestHost
{
    /// <summary>
    /// HMAC-SHA256 keys must be at least 256 bits; this ASCII string is 42 bytes.
    /// </summary>
    public const string Secret = "a-test-secret-of-at-least-thirty-two-bytes";

    public static readonly SecurityKey SecretKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Secret));

    public static async Task<RunningApp> StartAsync<T>(
        string[]? args = null,
        Action<WebApplicationBuilder>? services = null,
        Action<WebLifecycleOptions>? options = null,
        bool hybrid = false,
        bool testServer = true)
        where T : class, IAppConfig
    {
        // Continuations run asynchronously, so the test does not resume inside the host's
        // ApplicationStarted callback.
        var started = new TaskCompletionSource<WebApplication>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<WebApplicationBuilder> configureServices = builder =>
        {
            // The test server replaces Kestrel unless a test needs real sockets.
            if (testServer)
                builder.WebHost.UseTestServer();
            // Controllers come from this test assembly, and the caller's setup runs afterwards.
            builder.Services.AddControllers().AddApplicationPart(typeof(TestHost).Assembly);
            services?.Invoke(builder);
        };
        // The callback fires once the host has started, handing the app to the waiting test.
        Action<WebApplication> configurePipeline = app => app.Lifetime.ApplicationStarted.Register(() => started.SetResult(app));
        // Any args given replace this default whole, so [] starts with no JWT secret.
        args ??= [$"--torrozo:authentication:jwtSecret={Secret}"];

        var run = hybrid
            ? OeHybridApp.RunAsync<T>(args, typeof(T).Name, configureServices, configurePipeline, options)
            : OeWebApp.RunAsync<T>(args, typeof(T).Name, configureServices, configurePipeline, options);
        // If the run ends before the host starts, awaiting it rethrows the startup failure.
        if (await Task.WhenAny(started.Task, run) == run)
            await run;
        return new RunningApp(await started.Task, run);
    }

    /// <summary>
    /// A bearer token with subject user-1 and the given "type=value" claims
    /// </summary>
    public static string Token(params string[] claims) => Token(SecretKey, claims);

    public static string Token(SecurityKey key, params string[] claims)
    {
        // Each type=value string is split at its first = only, so values may hold =; a string with
        // no = has no value part and throws. The sub claim user-1 comes first.
        var identity = new ClaimsIdentity(claims
            .Select(claim => claim.Split('=', 2))
            .Select(claim => new Claim(claim[0], claim[1]))
            .Prepend(new Claim("sub", "user-1")));
        // HS256 is used for a symmetric key and RS256 for any other, such as the RSA keys in
        // SecurityTests; tokens expire five minutes after creation.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = identity,
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(key,
                key is SymmetricSecurityKey ? SecurityAlgorithms.HmacSha256 : SecurityAlgorithms.RsaSha256)
        });
    }
}

/// <summary>
/// Holds a started app with its run task, so disposal can wait for the run to finish.
/// </summary>
public sealed class RunningApp : IAsyncDisposable
{
    private readonly Task _run;

    public RunningApp(WebApplication app, Task run)
    {
        App = app;
        _run = run;
    }

    public WebApplication App { get; }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token = null,
        Action<HttpRequestMessage>? configure = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (token != null)
            request.Headers.Authorization = new("Bearer", token);
        // configure runs after the bearer header is set, so it can add or change headers.
        configure?.Invoke(request);
        return App.GetTestClient().SendAsync(request);
    }

    public Task<HttpResponseMessage> GetAsync(string path, string? token = null) => SendAsync(HttpMethod.Get, path, token);

    public async Task<string> GetStringAsync(string path, string? token = null)
    {
        var response = await GetAsync(path, token);
        // Fails the test on any status but 200, so callers can read the body without checking it.
        Xunit.Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping the app ends the run task, which is awaited so failures during shutdown surface
        // in the test.
        await App.StopAsync();
        await _run;
    }
}
