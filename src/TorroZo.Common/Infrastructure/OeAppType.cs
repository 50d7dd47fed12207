namespace TorroZo.Common.Infrastructure;

/// <summary>
/// The kinds of TorroZo application a host can run
/// </summary>
public enum OeAppType
{
    ApiServiceV1_0,
    ApiServiceV1_1,
    TorroZoApiService,
    MonoApiService,
    TenantApiService,
    PlatformApiService,
    Platform,
    Kortex,
    Obelisk,
    Origin,
    Orion,
    Sterling,
    WebApp
}

public static class OeAppTypeExtensions
{
    /// <summary>
    /// API applications: every type but Platform, which serves its own frontend
    /// </summary>
    public static bool IsApiApplication(this OeAppType appType)
    {
        return appType != OeAppType.Platform;
    }

    /// <summary>
    /// Web applications: every type (API applications are web applications too)
    /// </summary>
    public static bool IsWebApplication(this OeAppType appType)
    {
        return Enum.IsDefined(appType);
    }
}
