namespace TorroZo.Common.Infrastructure;

/// <summary>
/// Marker of an application's configuration class (e.g. <c>OriginConfig</c>); the class name selects the <see cref="OeAppType"/>.
/// </summary>
public interface IAppConfig
{
}
