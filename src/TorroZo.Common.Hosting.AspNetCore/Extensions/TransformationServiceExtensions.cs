using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.Formatters;
using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Extension methods for configuring model transformation services
/// </summary>
/// <picture>
///     <img src="../../datamodels/component.Common.Hosting.AspNetCore.ExtensionsAndServices.png"/>
/// </picture>
public static class TransformationServiceExtensions
{
    /// <summary>
    /// Adds model transformation services to the service collection
    /// </summary>
    public static IServiceCollection AddModelTransformation(this IServiceCollection services)
    {
        services.AddSingleton<IModelTransformationService, ModelTransformationService>();
        return services;
    }

    /// <summary>
    /// Registers a model transformer with the service collection
    /// </summary>
    /// <typeparam name="TTransformer">The transformer type to register</typeparam>
    public static IServiceCollection AddModelTransformer<TTransformer>(this IServiceCollection services)
        where TTransformer : class, IModelTransformer
    {
        // The factory registration below is added later, so resolving TTransformer uses that one.
        // This plain registration is seen only when all TTransformer registrations are enumerated.
        services.AddScoped<TTransformer>();

        // The transformation service takes every transformer registered as IModelTransformer when it is created
        services.AddSingleton<IModelTransformer>(provider => ActivatorUtilities.CreateInstance<TTransformer>(provider));
        
        // Register the transformer with the transformation service
        services.AddScoped<TTransformer>(provider =>
        {
            // Runs on the first resolve of TTransformer in each scope. The new instance is
            // registered with the singleton service and then returned.
            var transformationService = provider.GetRequiredService<IModelTransformationService>();
            var transformer = ActivatorUtilities.CreateInstance<TTransformer>(provider);
            transformationService.RegisterTransformer(transformer);
            return transformer;
        });
        
        return services;
    }

    /// <summary>
    /// Registers an TorroZoApiOutputFormatter with transformation support
    /// </summary>
    public static IServiceCollection ConfigureApiOutputFormatterWithTransformation(this IServiceCollection services)
    {
        // Register a formatter that has transformation support
        services.AddSingleton<TorroZoApiOutputFormatter>(provider =>
        {
            // GetService returns null when nothing is registered, so the formatter gets no
            // transformation service unless AddModelTransformation was called.
            var logger = provider.GetService<Microsoft.Extensions.Logging.ILogger<TorroZoApiOutputFormatter>>();
            var transformationService = provider.GetService<IModelTransformationService>();
            
            return new TorroZoApiOutputFormatter(logger, transformationService, null);
        });

        // Remove any TorroZoApiOutputFormatter instances from the MVC output formatters
        services.AddOptions<MvcOptions>().PostConfigure<TorroZoApiOutputFormatter>((options, formatter) =>
        {
            // PostConfigure runs after every Configure action, so this also removes the formatter
            // added by AddTorroZoApiFormatters. Walking backwards keeps RemoveAt from shifting
            // indices not yet visited.
            for (int i = options.OutputFormatters.Count - 1; i >= 0; i--)
            {
                if (options.OutputFormatters[i] is TorroZoApiOutputFormatter)
                {
                    options.OutputFormatters.RemoveAt(i);
                }
            }

            // The registered formatter, with transformation support, takes their place
            options.OutputFormatters.Insert(0, formatter);
        });

        return services;
    }
}
