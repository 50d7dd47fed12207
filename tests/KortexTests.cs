/*
 * Tests that start a Kortex service on Kestrel rather than the test server, from a temporary
 * working folder that may hold its proxy-init.json. InFolderAsync writes the file when given and
 * switches into the folder, StartAsync builds the host with the Kortex services and a WarningLog,
 * and each test then checks real ports, named HTTP clients or the captured warnings.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.AspNetCore.Extensions;
using Xunit;

namespace TorroZo.Tests;

/// <summary>
/// Each test starts a Kortex service in a folder of its own; the collection runs alone, since the working folder is the process's
/// </summary>
[CollectionDefinition(nameof(KortexTests), DisableParallelization = true)]
[Collection(nameof(KortexTests))]
public class KortexTests
{
    [Fact]
    public async Task KortexHostListensOnItsProxyPortsWithItsClients()
    {
        // Each port is found free by binding to port 0 and reading back the port the system chose.
        var (first, second) = (FreePort(), FreePort());
        // In the $$ raw string, {{first}} and {{second}} insert the ports while single braces stay
        // literal JSON. The type is spelled Http and http, and the Tcp proxy db shares the first
        // port with web; only the two HTTP ports are probed below.
        await InFolderAsync($$"""
            { "proxies": [
              { "name": "web", "domain": "web.kortex.test", "type": "Http", "listenPort": {{first}} },
              { "name": "api", "domain": "api.kortex.test", "type": "http", "listenPort": {{second}} },
              { "name": "db", "domain": "db.kortex.test", "type": "Tcp", "listenPort": {{first}} } ] }
            """, async log =>
        {
            await using var service = await StartAsync(log);

            using var client = new HttpClient();
            foreach (var port in new[] { first, second })
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"http://127.0.0.1:{port}/metrics")).StatusCode);
            // The two named clients carry their own user agent and timeout: 30 seconds for
            // ProxyClient and 10 for NexusProxy.
            var clients = service.App.Services.GetRequiredService<IHttpClientFactory>();
            var proxy = clients.CreateClient("ProxyClient");
            var nexus = clients.CreateClient("NexusProxy");
            Assert.Equal(("TorroZo-Kortex-Proxy/1.0", TimeSpan.FromSeconds(30)),
                (proxy.DefaultRequestHeaders.UserAgent.ToString(), proxy.Timeout));
            Assert.Equal(("TorroZo-Kortex-NexusProxy/1.0", TimeSpan.FromSeconds(10)),
                (nexus.DefaultRequestHeaders.UserAgent.ToString(), nexus.Timeout));
        });
    }

    [Fact]
    public async Task KortexHostStartsWithoutItsProxyFile()
    {
        // No proxy-init.json is written, so the service must still start and warn instead.
        await InFolderAsync(null, async log =>
        {
            await using var service = await StartAsync(log);

            Assert.NotNull(service.App.Services.GetRequiredService<IHttpClientFactory>().CreateClient("ProxyClient"));
            // The warning names the missing path, which begins with configs/.dev/.
            Assert.Contains(log.Warnings, warning => warning.StartsWith("⚠️ Proxy configuration file not found: configs/.dev/"));
        });
    }

    /// <summary>
    /// These args replace TestHost's default, so they repeat the JWT secret; port 0 lets Kestrel
    /// pick a free port, and testServer false keeps the service on real sockets.
    /// </summary>
    private static Task<RunningApp> StartAsync(WarningLog log) => TestHost.StartAsync<KortexConfig>(
        [$"--torrozo:authentication:jwtSecret={TestHost.Secret}", "--urls=http://127.0.0.1:0"],
        services: builder =>
        {
            // Warnings logged by the service go to the WarningLog that InFolderAsync hands to the
            // body.
            builder.Logging.AddProvider(log);
            builder.AddKortexBespokeServices<KortexConfig>();
        }, testServer: false);

    private static int FreePort()
    {
        // The listener is disposed on return, which frees the port for the service to bind.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Runs the body with a new folder as the working folder, holding proxy-init.json when it is given
    /// </summary>
    private static async Task InFolderAsync(string? proxyInit, Func<WarningLog, Task> body)
    {
        var previous = Directory.GetCurrentDirectory();
        // A fresh folder with the kortex- prefix keeps each test's files apart.
        var folder = Directory.CreateTempSubdirectory("kortex-");
        try
        {
            if (proxyInit != null)
            {
                // The folder under configs/.dev is named after the host environment, Production
                // when ASPNETCORE_ENVIRONMENT is unset.
                var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
                var configs = Directory.CreateDirectory(Path.Combine(folder.FullName, "configs", ".dev", environment));
                await File.WriteAllTextAsync(Path.Combine(configs.FullName, "proxy-init.json"), proxyInit);
            }
            // The working folder changes only after the file is written, since the service looks
            // for configs relative to it.
            Directory.SetCurrentDirectory(folder.FullName);
            await body(new WarningLog());
        }
        finally
        {
            // The old working folder is restored before the delete, even when the body throws, so
            // the process no longer sits in the folder being removed.
            Directory.SetCurrentDirectory(previous);
            folder.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Keeps the warnings logged while the service is built
    /// </summary>
    private sealed class WarningLog : ILoggerProvider, ILogger
    {
        public List<string> Warnings { get; } = [];

        /// <summary>
        /// Every category gets this same instance, so all warnings land in one list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only warnings are enabled, and Log checks the level again before keeping a message.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel == LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // The list is locked because the service may log from several threads at once.
            if (logLevel == LogLevel.Warning)
                lock (Warnings)
                    Warnings.Add(formatter(state, exception));
        }

        public void Dispose()
        {
        }
    }
}
