/*
 * Tests of the hosting lifecycle: pipeline hooks set through WebLifecycleOptions, registration of
 * an application's own services, feature switches, and middleware found by type and ordered by
 * stage and priority. Each test starts a host through TestHost and inspects its services or the
 * headers that middleware appends to the answer.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.AspNetCore.Services;
using TorroZo.Common.Security;
using Xunit;

namespace TorroZo.Tests;

public class LifecycleTests
{
    [Fact]
    public async Task LifecycleActionsAndCustomMiddlewareRun()
    {
        bool? servicesConfiguredBefore = null;
        object? afterHost = null;
        // Builds middleware that appends its stage name to X-Stage and passes the request on, so
        // the header lists stages in the order they ran.
        Action<WebApplication> mark(string name) => app => app.Use((context, next) =>
        {
            context.Response.Headers.Append("X-Stage", name);
            return next(context);
        });

        // Before service configuration ITenantContext is not yet registered, so that hook records
        // false; the after hook receives the built WebApplication, the same one TestHost returns.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(options: options =>
            options.ConfigurePipeline = pipeline => pipeline
                .AddBeforeServiceConfiguration(builder =>
                    servicesConfiguredBefore = builder.Services.Any(d => d.ServiceType == typeof(ITenantContext)))
                .AddAfterServiceConfiguration(host => afterHost = host)
                .AddBeforeAuthentication(mark("before-authentication"))
                .AddAfterAuthentication(mark("after-authentication"))
                .AddAfterAuthorization(mark("after-authorization")));

        var response = await service.GetAsync("/probe", TestHost.Token());

        Assert.False(servicesConfiguredBefore);
        Assert.Same(service.App, afterHost);
        Assert.Equal(["before-authentication", "after-authentication", "after-authorization"],
            response.Headers.GetValues("X-Stage"));
        // A hook that throws ends the run before the host starts; TestHost then awaits the run, so
        // StartAsync throws that same exception.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.StartAsync<TorroZoApiServiceConfig>(
            options: options => options.ConfigurePipeline = pipeline => pipeline
                .AddAfterAuthentication(_ => throw new InvalidOperationException("broken middleware"))));
        Assert.Equal("broken middleware", failure.Message);
    }

    [Fact]
    public async Task AppServicesAreRegisteredButNotTheExcludedOnes()
    {
        // ExcludedService is left out, so its interface has no registration while FooService keeps
        // its own.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(options: options =>
            options.DependencyInjectionOptions = di => di.ExcludeServiceTypes.Add(typeof(ExcludedService)));

        // Services are resolved from a scope, which also covers scoped registrations.
        using var scope = service.App.Services.CreateScope();
        Assert.IsType<FooService>(scope.ServiceProvider.GetService<IFooService>());
        Assert.Null(scope.ServiceProvider.GetService<IExcludedService>());
    }

    [Fact]
    public async Task FeatureSwitchesChangeWhatIsServed()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(options: options =>
        {
            options.EnableSwagger = false;
            options.EnableApiVersioning = false;
        });

        // With Swagger off, the document path is not served at all.
        Assert.Equal(HttpStatusCode.NotFound, (await service.GetAsync("/swagger/v1/swagger.json")).StatusCode);
        Assert.Null(service.App.Services.GetService<IApiVersioningService>());
    }

    [Fact]
    public async Task DiscoveredMiddlewareRunsInStageAndPriorityOrderForItsAppTypes()
    {
        await using var service = await TestHost.StartAsync<SterlingConfig>();

        var response = await service.GetAsync("/probe", TestHost.Token());

        // first runs in BeforeAuthentication; early and late share AfterAuthorization and run by
        // priority 1 then 2; the Kortex-only middleware is skipped for a Sterling service.
        Assert.Equal(["first", "early", "late"], response.Headers.GetValues("X-Order"));
    }
}
