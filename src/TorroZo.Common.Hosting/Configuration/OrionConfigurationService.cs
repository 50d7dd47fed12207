namespace TorroZo.Common.Hosting.Configuration;

/// <summary>
/// Orion's configuration service; Orion registers it itself, so it is excluded from automatic registration
/// </summary>
public class OrionConfigurationService
{
}
