using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Extensions;

/// <summary>
/// Service for providing application type information throughout the application
/// </summary>
public class OeAppTypeService
{
    /// <summary>
    /// Gets the application type for this service instance
    /// </summary>
    public OeAppType AppType { get; set; }
}
