/*
 * Sets up a web app in two phases that must run in order: ConfigureOeWebApp on the
 * WebApplicationBuilder before it is built, then InitOeWebAppWithPipeline on the built
 * WebApplication. The first phase runs the shared app configuration with a dependency-injection
 * hook, then the lifecycle actions for the BeforeServiceConfiguration stage, then the app-type
 * service registrations. The second phase has MiddlewarePipelineOrchestrator build the middleware
 * pipeline, adds the caller's custom stages, and then awaits InitOeApp. The
 * options.ConfigurePipeline delegate is invoked once in each phase, each time on a new
 * UnifiedPipelineBuilder, and each phase reads only the stages it needs from its builder.
 */
using System.Diagnostics.CodeAnalysis;
using Asp.Versioning;
using FluentValidation;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using TorroZo.Common.Hosting.AspNetCore.Configuration;
using TorroZo.Common.Hosting.AspNetCore.Swagger;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Extensions;
using Serilog;
using Serilog.Events;
using System;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions
{
    /// <summary>
    /// Unified lifecycle extensions for ASP.NET Core web applications
    /// Merges the best aspects of Platform and TorroZo implementations
    /// </summary>
    public static class AspNetCoreApplicationLifecycleExtensions
    {
        /// <summary>
        /// Configure TorroZo web application with unified lifecycle (replaces both Platform and TorroZo versions)
        /// </summary>
        public static WebApplicationBuilder ConfigureOeWebApp<
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
            T>(
                this WebApplicationBuilder builder,
                UnifiedLifecycleOptions options
            )
            where T : class, Infrastructure.IAppConfig
        {
            // 1. First use the universal TorroZo lifecycle configuration (DRY principle)
            T appConfig = builder.ConfigureOeAppWithConfig<T>(
                environmentVariableName: "ASPNETCORE_ENVIRONMENT",
                diOptions: diOptions =>
                {
                    // Apply user DI options
                    options.DependencyInjectionOptions?.Invoke(diOptions);
                    
                    // Apply Orion-specific exclusions
                    var appType = OeAppTypeDetection.GetAppType<T>();
                    // This check runs inside the DI delegate after the caller's own DI options
                    // have been applied. The exclusion is therefore added even if those options
                    // cleared or replaced ExcludeServiceTypes.
                    if (appType == Infrastructure.OeAppType.Orion)
                    {
                        // Orion registers its OrionConfigurationService manually, so exclude its auto-registration
                        diOptions.ExcludeServiceTypes.Add(typeof(Hosting.Configuration.OrionConfigurationService));
                    }
                }
            );

            // Run the lifecycle actions registered for before service configuration
            var pipelineBuilder = new Pipeline.UnifiedPipelineBuilder();
            // The delegate fills a throwaway builder here only to collect its
            // BeforeServiceConfiguration actions. The same delegate runs again in
            // ConfigureUnifiedMiddlewarePipeline on another new builder, so it must give the same
            // result when called twice. Its middleware registrations are ignored at this point.
            options.ConfigurePipeline?.Invoke(pipelineBuilder);
            // These actions run before ConfigureAppTypeServices, so anything they register comes
            // ahead of the app-type defaults. Because of the `as` cast and `?.`, an action whose
            // delegate is not an Action<IHostApplicationBuilder> is skipped without any error.
            foreach (var lifecycleAction in pipelineBuilder.GetLifecycleActionsByStage(Pipeline.LifecycleStage.BeforeServiceConfiguration))
            {
                (lifecycleAction.Action as Action<IHostApplicationBuilder>)?.Invoke(builder);
            }

            // 2. Configure ASP.NET Core specific services (Web-specific only)
            builder.ConfigureAppTypeServices<T>(
                appConfig: appConfig,
                enableAuthentication: options.EnableAuthentication,
                corsOptions: options.CorsOptions,
                apiVersioningOptions: options.ApiVersioningOptions,
                rateLimitingOptions: null,
                lifecycleOptions: options
            );
            
            // The same builder is returned so calls can be chained. Rate-limiting settings reach
            // ConfigureAppTypeServices only through options, because its separate
            // rateLimitingOptions argument is passed as null.
            return builder;
        }

        /// <summary>
        /// Initializes TorroZo web app with unified pipeline configuration
        /// Uses the new plugin-based architecture for automatic middleware discovery
        /// </summary>
        public static async Task InitOeWebAppWithPipeline<
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
            T
        >(this WebApplication app, UnifiedLifecycleOptions options) where T : class, Infrastructure.IAppConfig
        {
            // The scope is used only to resolve loggers. It is disposed when the method ends,
            // which is after InitOeApp has finished or has thrown.
            using var scope = app.Services.CreateScope();

            // A failure in app-type detection, pipeline configuration or InitOeApp is logged here
            // and then rethrown, so the caller still sees it.
            try
            {
                var appType = OeAppTypeDetection.GetAppType<T>();

                // GetService returns null when no logger is registered, which is why every later
                // logging call uses `?.`.
                var logger = scope.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILogger<Bootstrap.BootstrapOrchestrator>>();
                logger?.LogInformation("🌐 Initializing web app with unified pipeline: {AppType} for config type {ConfigType}", 
                    appType, 
                    typeof(T).Name);

                // Configure unified middleware pipeline using plugin architecture BEFORE bootstrap
                ConfigureUnifiedMiddlewarePipeline(app, appType, options);

                // Initialize the application lifecycle
                await app.InitOeApp<T>();
            }
            catch (Exception ex)
            {
                // The logger declared inside the try block is out of scope in the catch, so it is
                // resolved again from the same scope.
                var logger =
                    scope.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILogger<Bootstrap.BootstrapOrchestrator>>();
                logger?.LogError(ex, "❌ Error during TorroZo web lifecycle initialization");
                // Rethrowing with `throw;` keeps the original stack trace. A pipeline error
                // reaching this point has already been logged twice inside
                // ConfigureUnifiedMiddlewarePipeline, so this is its third log entry.
                throw;
            }
        }

        /// <summary>
        /// Configures the unified middleware pipeline using plugin-based ordered execution
        /// </summary>
        static void ConfigureUnifiedMiddlewarePipeline(
            WebApplication app,
            Infrastructure.OeAppType appType,
            UnifiedLifecycleOptions options)
        {
            // This method resolves the logger from the root provider, not from a scope. The logger
            // may be null, so every log call below is guarded.
            var loggerFactory = app.Services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();
            var logger = loggerFactory?.CreateLogger("UnifiedMiddlewarePipeline");

            // A failure anywhere in the orchestrator or in the custom stages is logged once more
            // here and rethrown.
            try
            {
                if (logger != null)
                {
                    logger.LogInformation("🔧 Starting auto-discovery middleware configuration for {AppType}", appType);
                }

                // Create and configure the middleware pipeline orchestrator
                var orchestrator = new Pipeline.MiddlewarePipelineOrchestrator();
                
                if (logger != null)
                {
                    logger.LogInformation("🔧 Created MiddlewarePipelineOrchestrator, configuring pipeline...");
                }
                
                // Configure the complete pipeline using ordered execution
                orchestrator.ConfigurePipeline(app, appType);
                
                // Apply additional custom pipeline configuration if provided
                if (options.ConfigurePipeline != null)
                {
                    if (logger != null)
                    {
                        logger.LogDebug("⚙️ Applying custom pipeline configuration");
                    }
                    
                    // Apply custom middleware at specific stages
                    var pipelineBuilder = new Pipeline.UnifiedPipelineBuilder();
                    // This is the second invocation of ConfigurePipeline, on a new builder. Here
                    // only the AfterServiceConfiguration actions and the three middleware stages
                    // are read.
                    options.ConfigurePipeline(pipelineBuilder);

                    // Run the lifecycle actions registered for after service configuration on the built app
                    foreach (var lifecycleAction in pipelineBuilder.GetLifecycleActionsByStage(Pipeline.LifecycleStage.AfterServiceConfiguration))
                    {
                        (lifecycleAction.Action as Action<IHost>)?.Invoke(app);
                    }
                    
                    // Execute custom middleware at their registered stages
                    var beforeAuthMiddlewares = pipelineBuilder.GetMiddlewaresByStage(Pipeline.MiddlewarePipelineStage.BeforeAuthentication);
                    // The custom stages are applied in a fixed order: BeforeAuthentication, then
                    // AfterAuthentication, then AfterAuthorization. All of them are added after
                    // orchestrator.ConfigurePipeline has returned, and within each stage the
                    // registrations are applied in the order the builder returns them.
                    foreach (var middlewareReg in beforeAuthMiddlewares)
                    {
                        try
                        {
                            // Configure receives the WebApplication and adds its middleware there
                            // directly.
                            middlewareReg.Configure(app);
                            if (logger != null)
                            {
                                logger.LogDebug("✅ Applied custom middleware at BeforeAuthentication stage");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logger != null)
                            {
                                logger.LogError(ex, "❌ Error applying custom BeforeAuthentication middleware");
                            }
                            // The first failing registration stops every registration after it.
                            // The exception then reaches the outer catch, which logs it again.
                            throw;
                        }
                    }
                    
                    // The AfterAuthentication stage is handled exactly like BeforeAuthentication:
                    // each registration is applied, and the first failure is logged and rethrown.
                    var afterAuthMiddlewares = pipelineBuilder.GetMiddlewaresByStage(Pipeline.MiddlewarePipelineStage.AfterAuthentication);
                    foreach (var middlewareReg in afterAuthMiddlewares)
                    {
                        try
                        {
                            middlewareReg.Configure(app);
                            if (logger != null)
                            {
                                logger.LogDebug("✅ Applied custom middleware at AfterAuthentication stage");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logger != null)
                            {
                                logger.LogError(ex, "❌ Error applying custom AfterAuthentication middleware");
                            }
                            // As in the previous stage, this rethrow ends the remaining
                            // registrations and passes the exception to the outer catch.
                            throw;
                        }
                    }
                    
                    // The AfterAuthorization registrations are the last custom middleware added to
                    // the pipeline.
                    var afterAuthzMiddlewares = pipelineBuilder.GetMiddlewaresByStage(Pipeline.MiddlewarePipelineStage.AfterAuthorization);
                    foreach (var middlewareReg in afterAuthzMiddlewares)
                    {
                        try
                        {
                            middlewareReg.Configure(app);
                            if (logger != null)
                            {
                                logger.LogDebug("✅ Applied custom middleware at AfterAuthorization stage");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logger != null)
                            {
                                logger.LogError(ex, "❌ Error applying custom AfterAuthorization middleware");
                            }
                            // A failure here also stops the loop and goes to the outer catch.
                            throw;
                        }
                    }
                }
                
                if (logger != null)
                {
                    logger.LogInformation("✅ Unified middleware pipeline configuration completed for {AppType}", appType);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, "❌ Error during unified middleware pipeline configuration");
                }
                // The rethrow reaches InitOeWebAppWithPipeline before InitOeApp is awaited, so the
                // application is never initialized when the pipeline fails.
                throw;
            }
        }

        /// <summary>
        /// Initializes TorroZo web app with only built-in framework middleware when ConfigureOeWebApp was not used
        /// DEPRECATED: Use InitOeWebAppWithPipeline instead
        /// </summary>
        [Obsolete("Use InitOeWebAppWithPipeline with UnifiedLifecycleOptions for enhanced features")]
        public static async Task InitOeWebApp<
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
            T
        >(this WebApplication app) where T : class, Infrastructure.IAppConfig
        {
            // A new options object is created, so only the defaults of UnifiedLifecycleOptions
            // apply. No caller-supplied pipeline or service settings take part.
            var options = new UnifiedLifecycleOptions();
            // The work is handed to the pipeline-based initializer, so both paths share one set of
            // logic.
            await app.InitOeWebAppWithPipeline<T>(options);
        }

    }
}
