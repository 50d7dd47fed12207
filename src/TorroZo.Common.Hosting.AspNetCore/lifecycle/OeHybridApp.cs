/*
 * Starts an ASP.NET Core host whose app-config type is known only at run time, and a flag picks
 * web or console set-up. The static RunAsync<T> works out the environment name, lets the caller
 * adjust the options, and stores the callbacks and config type on a new instance before handing it
 * the base run. CreateLifecycleContextAsync puts the WebApplicationBuilder into the context under
 * "Builder", and RunApplicationAsync reads it back from there, so the context must be created
 * first. RunApplicationAsync configures services through generic extension methods called by
 * reflection, builds the app, initializes it, and then runs it until shutdown.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.AspNetCore.Configuration;
using TorroZo.Common.Hosting.AspNetCore.Extensions;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.Lifecycle;
using TorroZo.Common.Hosting.Lifecycle.Phases;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore;

public class OeHybridApp : OeApp
{
    /// <summary>
    /// Null until RunApplicationAsync builds the app; it then holds the built host for
    /// initialization and running.
    /// </summary>
    private WebApplication    _app;
    /// <summary>
    /// Set only by the static RunAsync&lt;T&gt;; it becomes the generic argument of each reflected
    /// extension method, and RunApplicationAsync throws while it is null.
    /// </summary>
    private Type              _appConfigType;
    private Action<WebApplication>             _configurePipeline;
    private Action<WebApplicationBuilder>      _configureServices;
    /// <summary>
    /// Picks web set-up (Swagger, CORS, API versioning and the pipeline callback) or console
    /// set-up, in both the configure stage and the initialize stage; _configurePipeline runs only
    /// in web mode.
    /// </summary>
    private bool              _enableWebHosting = true;

    public static async Task RunAsync<T>(string[] args,
                                         string applicationName ,
                                         Action<WebApplicationBuilder> configureServices = null,
                                         Action<WebApplication> configurePipeline = null,
                                         Action<WebLifecycleOptions> configureOptions = null)
        where T : class, IAppConfig
    {
        var options = new WebLifecycleOptions
        {
        };
        // The first variable that is set wins, so with only DOTNET_ENVIRONMENT=Staging the name is
        // "Staging", and with neither it is "Production".
        options.EnvironmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") 
                               ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") 
                               ?? "Production";
        // Runs after the defaults are filled in, so the caller can override EnvironmentName and
        // the other options.
        configureOptions?.Invoke(options);
        var webApp = new OeHybridApp() 
                    {
                        _configureServices = configureServices, 
                        _configurePipeline = configurePipeline,
                        _appConfigType = typeof(T),
                        _enableWebHosting = true
                    };
        await webApp.RunAsync<T>(args, applicationName, options);
    }

    protected override async Task<LifecycleContext> CreateLifecycleContextAsync<T>(string[] args, string applicationName)
    {
        // The builder is created here so that its configuration is already on the context for the
        // phases that run before RunApplicationAsync.
        var builder = WebApplication.CreateBuilder(args);
        var appType = OeAppTypeDetection.GetAppType<T>();
        var context = new LifecycleContext
                      {
                          Configuration = builder.Configuration,
                          Logger = Logger,
                          AppType = appType,
                          ApplicationName = applicationName,
                          Args = args,
                          Data =
                          {
                              ["Builder"] = builder
                          }
                      };
        // The work is synchronous; Task.FromResult only wraps the context to match the async
        // signature.
        return await Task.FromResult(context);
    }

    protected override void ConfigureLifecyclePhases(LifecycleOptions options)
    {
        // The phases are added in the order configuration, dependency injection, initialization;
        // the DI phase carries the options that RunApplicationAsync reads back from it.
        LifecycleExecutor.AddPhase(new ConfigurationPhase());
        LifecycleExecutor.AddPhase(new DependencyInjectionPhase
                                   {
                                       DependencyInjectionOptions = options.DependencyInjectionOptions
                                   });
        LifecycleExecutor.AddPhase(new InitializationPhase());
    }

    protected override async Task RunApplicationAsync(LifecycleContext context)
    {
        if (_appConfigType == null)
        {
            throw new InvalidOperationException("Application configuration type not set. Use RunAsync<T>() to create the application.");
        }

        var builder = context.GetData<WebApplicationBuilder>("Builder");

        // Dependency injection options from the lifecycle phases
        var diPhase = LifecycleExecutor.GetOrderedPhases().OfType<DependencyInjectionPhase>().FirstOrDefault();
        // Null when no DependencyInjectionPhase is registered, and in that case null is passed to
        // the extension methods below.
        var diOptions = diPhase?.DependencyInjectionOptions;

                // Use web options from context or default
        var options = context.Data.TryGetValue("LifecycleOptions", out var optionsObj) && optionsObj is WebLifecycleOptions webOptions 
                         ? webOptions 
                         : new WebLifecycleOptions();
        
        // Stores the default instance when no entry exists, so any later reader of the context
        // sees the same options object.
        if (!context.Data.ContainsKey("LifecycleOptions"))
        {
            context.Data["LifecycleOptions"] = options;
        }
        
        // Use Web application configuration (includes Swagger, CORS, API versioning)
        if (_enableWebHosting)
        {
            // Reflection is needed because the config type is held as a Type rather than as a
            // generic parameter; MakeGenericMethod closes ConfigureOeWebApp<T> over it.
            var webMethod = typeof(AspNetCoreApplicationLifecycleExtensions)
                          .GetMethod("ConfigureOeWebApp")
                          ?.MakeGenericMethod(_appConfigType);
            var unifiedOptions = new UnifiedLifecycleOptions
                                 {
                                     DependencyInjectionOptions = diOptions,
                                     EnableSwagger = options.EnableSwagger,
                                     EnableApiVersioning = options.EnableApiVersioning,
                                     EnableCors = options.EnableCors,
                                     ConfigurePipeline = options.ConfigurePipeline
                                 };
            // If no public method with that name is found, the null-conditional call skips this
            // step without an error.
            webMethod?.Invoke(null, new object[] { builder, unifiedOptions });
        }
        else
        {
            var method = typeof(ApplicationLifecycleExtensions)
                        .GetMethod("ConfigureOeApp")
                        ?.MakeGenericMethod(_appConfigType);
            // The five slots are the builder, null, the string "DOTNET_ENVIRONMENT", the DI
            // options and null, in that order.
            method?.Invoke(null, new object[] { builder, null, "DOTNET_ENVIRONMENT", diOptions, null });
        }
        
        // Register TorroZoApplicationLifetime for hosted service integration
        builder.Services.AddSingleton<TorroZoApplicationLifetime>();
        // The factory resolves the singleton registered above, so the hosted service and any
        // injected TorroZoApplicationLifetime are the same instance.
        builder.Services.AddHostedService<TorroZoApplicationLifetime>(provider => 
            provider.GetRequiredService<TorroZoApplicationLifetime>());
        
        // Runs after the library registrations, so the caller's registrations come last; a later
        // single-service registration is the one that resolves.
        _configureServices?.Invoke(builder);
        // No services can be added after Build; the provider is copied to the context for code
        // that runs later.
        _app = builder.Build();
        context.ServiceProvider = _app.Services;

        if (_enableWebHosting)
        {
            // Web Application initialization with HTTP pipeline configuration
            var webInitMethod = typeof(AspNetCoreApplicationLifecycleExtensions)
                              .GetMethod("InitOeWebAppWithPipeline")
                              ?.MakeGenericMethod(_appConfigType);
            var unifiedOptions = new UnifiedLifecycleOptions
                                 {
                                     DependencyInjectionOptions = diOptions,
                                     EnableSwagger = options.EnableSwagger,
                                     EnableApiVersioning = options.EnableApiVersioning,
                                     EnableCors = options.EnableCors,
                                     ConfigurePipeline = options.ConfigurePipeline
                                 };
            
            // Invoke returns object, so the result is awaited only when it is a Task; a
            // synchronous or missing method is simply passed over.
            if (webInitMethod?.Invoke(null, new object[] { _app, unifiedOptions }) is Task webInitTask)
            {
                await webInitTask;
            }
            
            // Runs after the library pipeline set-up, so middleware added by the caller comes
            // after it.
            _configurePipeline?.Invoke(_app);
        }
        else
        {
            // Console application initialization
            var initMethod = typeof(ApplicationLifecycleExtensions)
                              .GetMethod("InitOeApp")
                              ?.MakeGenericMethod(_appConfigType);
            // Console mode passes only the built app to InitOeApp<T>, and no pipeline callback
            // runs.
            if (initMethod?.Invoke(null, new object[] { _app }) is Task initTask)
            {
                await initTask;
            }
        }

        // Run the application
        await _app.RunAsync();
    }
}
