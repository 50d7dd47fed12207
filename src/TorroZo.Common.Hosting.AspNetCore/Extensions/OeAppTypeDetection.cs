using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Detects the application type from the name of its configuration class
/// </summary>
public static class OeAppTypeDetection
{
    /// <summary>
    /// <c>OriginConfig</c> gives <see cref="OeAppType.Origin"/>; a name that matches no type gives <see cref="OeAppType.WebApp"/>
    /// </summary>
    public static OeAppType GetAppType<T>()
    {
        var name = typeof(T).Name;
        if (name.EndsWith("Config", StringComparison.Ordinal))
        {
            name = name[..^"Config".Length];
        }

        return Enum.TryParse<OeAppType>(name, ignoreCase: true, out var appType) ? appType : OeAppType.WebApp;
    }
}
