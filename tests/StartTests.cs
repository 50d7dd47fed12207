/*
 * Startup tests: a web or hybrid app starts through TestHost with its config bound and bearer
 * authentication required, and the app type is derived from the config class name.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.AspNetCore.Extensions;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Infrastructure;
using Xunit;

namespace TorroZo.Tests;

public class StartTests
{
    [Fact]
    public async Task WebAppStartsWithBoundConfigAppTypeAndControllers()
    {
        // --Greeting=hello is a top-level setting bound onto TorroZoApiServiceConfig.Greeting.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(
            [$"--torrozo:authentication:jwtSecret={TestHost.Secret}", "--Greeting=hello"]);

        Assert.Equal("hello", service.App.Services.GetRequiredService<TorroZoApiServiceConfig>().Greeting);
        // The app type is read from the config class name.
        Assert.Equal(OeAppType.TorroZoApiService, service.App.Services.GetRequiredService<OeAppTypeService>().AppType);
        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe", TestHost.Token())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetAsync("/probe")).StatusCode);
    }

    [Fact]
    public async Task HybridAppStartsThroughItsOwnClass()
    {
        // The hybrid path must give the same answers: 200 with a token, 401 without one.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(hybrid: true);

        Assert.Equal(HttpStatusCode.OK, (await service.GetAsync("/probe", TestHost.Token())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetAsync("/probe")).StatusCode);
    }

    [Fact]
    public void AppTypeComesFromTheConfigName()
    {
        Assert.Equal(OeAppType.ApiServiceV1_0, OeAppTypeDetection.GetAppType<ApiServiceV1_0Config>());
        // A class whose name names no app type falls back to WebApp.
        Assert.Equal(OeAppType.WebApp, OeAppTypeDetection.GetAppType<StartTests>());
    }
}
