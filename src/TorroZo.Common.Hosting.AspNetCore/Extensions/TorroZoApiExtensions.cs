/*
 * Sets up MVC so that API responses go through a custom output formatter and several automatic API
 * behaviours are turned off. UseTorroZoApi runs the formatter step and then the behaviour step on
 * the same builder.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.Formatters;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Provides MVC configuration helpers for TorroZo API hosts.
/// </summary>
/// <picture>
///     <img src="../../datamodels/component.Common.Hosting.AspNetCore.ExtensionsAndServices.png"/>
/// </picture>
public static class TorroZoApiExtensions
{
    public static IMvcBuilder AddTorroZoApiFormatters(this IMvcBuilder builder)
    {
        return builder.AddMvcOptions(options =>
        {
            // The built-in JSON formatter is removed, and the custom one is inserted at index 0 so
            // MVC tries it before any remaining formatter.
            options.OutputFormatters.RemoveType<SystemTextJsonOutputFormatter>();
            options.OutputFormatters.Insert(
                0,
                new TorroZoApiOutputFormatter(null, null, null));
        });
    }

    public static IMvcBuilder ConfigureTorroZoApiBehavior(this IMvcBuilder builder)
    {
        return builder.ConfigureApiBehaviorOptions(options =>
        {
            // Controllers must check model state themselves, because invalid input no longer
            // triggers an automatic 400 response.
            options.SuppressModelStateInvalidFilter = true;
            options.SuppressConsumesConstraintForFormFileParameters = true;
            // Error status results keep their own bodies instead of being turned into problem
            // details.
            options.SuppressMapClientErrors = true;
        });
    }

    public static IMvcBuilder UseTorroZoApi(this IMvcBuilder builder)
    {
        return builder
            .AddTorroZoApiFormatters()
            .ConfigureTorroZoApiBehavior();
    }
}
