using TorroZo.Common.Hosting.AspNetCore;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Infrastructure;

// The app type comes from the config class's name: TorroZoApiServiceConfig -> TorroZoApiService
await OeWebApp.RunAsync<TorroZoApiServiceConfig>(
    args,
    "TorroZo Example",
    configureServices: builder => builder.Services
        .AddModelTransformation()
        .AddModelTransformer<CustomerSummaryTransformer>()
        .ConfigureApiOutputFormatterWithTransformation());

/// <summary>
/// The service's configuration, bound from appsettings, environment and command line
/// </summary>
public class TorroZoApiServiceConfig : IAppConfig
{
}
