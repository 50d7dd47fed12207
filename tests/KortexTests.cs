using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.AspNetCore.Extensions;
using Xunit;

namespace TorroZo.Tests;

public class KortexTests
{
    [Fact]
    public async Task KortexHostListensOnItsProxyPortsWithItsClients()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
        var folder = Directory.CreateDirectory(Path.Combine("configs", ".dev", environment)).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "proxy-init.json"),
            $$"""{ "proxies": [ { "name": "web", "domain": "kortex.test", "type": "Http", "listenPort": {{port}} } ] }""");

        await using var service = await TestHost.StartAsync<KortexConfig>(
            services: builder => builder.AddKortexBespokeServices<KortexConfig>(), testServer: false);

        using var client = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"http://127.0.0.1:{port}/metrics")).StatusCode);
        var clients = service.App.Services.GetRequiredService<IHttpClientFactory>();
        Assert.Equal("TorroZo-Kortex-Proxy/1.0", clients.CreateClient("ProxyClient").DefaultRequestHeaders.UserAgent.ToString());
        Assert.Equal("TorroZo-Kortex-NexusProxy/1.0", clients.CreateClient("NexusProxy").DefaultRequestHeaders.UserAgent.ToString());
    }
}
