using TorroZo.Common.Hosting.AspNetCore.Extensions;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Universal TorroZo lifecycle configuration shared by every kind of host
/// </summary>
public static class ApplicationLifecycleExtensions
{
    /// <summary>
    /// Binds the configuration onto the application's config, registers it, the detected app type
    /// and the application's I+Name services
    /// </summary>
    public static T ConfigureOeAppWithConfig<T>(
        this IHostApplicationBuilder builder,
        string environmentVariableName,
        Action<DependencyInjectionOptions>? diOptions)
        where T : class, IAppConfig
    {
        var appConfig = Activator.CreateInstance<T>();
        builder.Configuration.Bind(appConfig);
        builder.Services.AddSingleton(appConfig);
        builder.Services.AddSingleton<IAppConfig>(appConfig);
        builder.Services.AddSingleton(new OeAppTypeService { AppType = OeAppTypeDetection.GetAppType<T>() });

        var options = new DependencyInjectionOptions();
        diOptions?.Invoke(options);
        var implementations = typeof(T).Assembly.GetTypes()
            .Where(type => type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition
                           && !options.ExcludeServiceTypes.Contains(type));
        foreach (var implementation in implementations)
        {
            var serviceType = implementation.GetInterfaces().FirstOrDefault(i => i.Name == "I" + implementation.Name);
            if (serviceType != null && builder.Services.All(descriptor => descriptor.ServiceType != serviceType))
            {
                builder.Services.AddScoped(serviceType, implementation);
            }
        }

        return appConfig;
    }

    /// <summary>
    /// Initializes the application once its host is built
    /// </summary>
    public static Task InitOeApp<T>(this IHost host) where T : class, IAppConfig
    {
        host.Services.GetRequiredService<T>();
        host.Services.GetRequiredService<ILogger<BootstrapOrchestrator>>()
            .LogInformation("✅ TorroZo application initialized with {ConfigType}", typeof(T).Name);
        return Task.CompletedTask;
    }
}
