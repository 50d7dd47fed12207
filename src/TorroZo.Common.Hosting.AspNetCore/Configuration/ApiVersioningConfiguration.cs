namespace TorroZo.Common.Hosting.AspNetCore.Configuration;

/// <summary>
/// API versioning settings of a TorroZo API application
/// </summary>
public class ApiVersioningConfiguration
{
    /// <summary>
    /// The defaults 1 and 0 form version "1.0", which is the only default entry of
    /// SupportedVersions.
    /// </summary>
    public int DefaultMajorVersion { get; set; } = 1;

    public int DefaultMinorVersion { get; set; }

    public bool AssumeDefaultVersionWhenUnspecified { get; set; } = true;

    public List<string> SupportedVersions { get; set; } = new() { "1.0" };
}
