/*
 * Builds a sorted list of supported API versions from configuration and answers membership,
 * latest-version and summary queries against it. The constructor parses each configured version
 * string, drops the ones that fail to parse, and orders the rest by major then minor number. It
 * then adds the configured default version if it is missing, so the list is never empty after
 * construction. IsVersionSupported, GetLatestVersion and GetVersionInfo all read that same list,
 * which is not changed after the constructor returns.
 */
using Asp.Versioning;
using TorroZo.Common.Hosting.AspNetCore.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorroZo.Common.Hosting.AspNetCore.Services;

/// <summary>
/// Service for managing API versioning and backwards compatibility
/// </summary>
public class ApiVersioningService : IApiVersioningService
{
    /// <summary>
    /// Kept in ascending major/minor order; GetLatestVersion relies on the last element being the
    /// highest.
    /// </summary>
    private readonly List<ApiVersion> _supportedVersions;

    public ApiVersioningService(ApiVersioningConfiguration configuration)
    {
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        // Initialize supported versions
        DefaultVersion = new ApiVersion(configuration.DefaultMajorVersion, configuration.DefaultMinorVersion);
        // Strings that ParseVersion rejects come back as null and are filtered out before sorting,
        // so ["2.0", "abc", "1.1"] yields 1.1, 2.0.
        _supportedVersions = new List<ApiVersion>(
            configuration.SupportedVersions
                .Select(ParseVersion)
                .Where(v => v != null)
                .Cast<ApiVersion>()
                .OrderBy(v => v.MajorVersion)
                .ThenBy(v => v.MinorVersion)
        );

        // Ensure default version is included
        if (!_supportedVersions.Any(v => v.Equals(DefaultVersion)))
        {
            _supportedVersions.Add(DefaultVersion);
            // Adding the default at the end can break the ordering, so the list is re-sorted; with
            // supported 1.1 and 2.0 and default 1.0 the result is 1.0, 1.1, 2.0.
            _supportedVersions.Sort((v1, v2) =>
                v1.MajorVersion.GetValueOrDefault().CompareTo(v2.MajorVersion.GetValueOrDefault()) != 0
                    ? v1.MajorVersion.GetValueOrDefault().CompareTo(v2.MajorVersion.GetValueOrDefault())
                    : v1.MinorVersion.GetValueOrDefault().CompareTo(v2.MinorVersion.GetValueOrDefault()));
        }
    }

    public ApiVersioningConfiguration Configuration { get; }
    public ApiVersion DefaultVersion { get; }

    public bool IsVersionSupported(ApiVersion version)
    {
        if (version == null) return false;
        // Uses ApiVersion value equality, so a separately constructed 2.0 matches the listed 2.0.
        return _supportedVersions.Any(v => v.Equals(version));
    }

    public IEnumerable<ApiVersion> GetSupportedVersions()
    {
        return _supportedVersions.AsReadOnly();
    }

    public ApiVersion GetLatestVersion()
    {
        return _supportedVersions.LastOrDefault() ?? DefaultVersion;
    }

    public ApiVersionInfo GetVersionInfo(ApiVersion version)
    {
        var isSupported = IsVersionSupported(version);
        var isDefault = version.Equals(DefaultVersion);
        var isLatest = version.Equals(GetLatestVersion());

        return new ApiVersionInfo
        {
            Version = version,
            IsSupported = isSupported,
            IsDefault = isDefault,
            IsLatest = isLatest,
            DeprecationDate = GetDeprecationDate(version),
            DeprecationMessage = GetDeprecationMessage(version)
        };
    }

    private static ApiVersion? ParseVersion(string versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString)) return null;

        try
        {
            // Handle formats like "1.0", "2.1", "1.10", etc.
            var parts = versionString.Split('.');
            // Two dot-separated parts of digits only become major.minor, so "1.10" is 1.10;
            // NumberStyles.None rejects signs and spaces. "1.2.3" fails both this and the
            // whole-string parse below, so it yields null.
            if (parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            {
                return new ApiVersion(major, minor);
            }

            // Handle integer versions like "1", "2"
            if (int.TryParse(versionString, out var majorVersion))
            {
                // A bare integer such as "2" becomes 2.0; this parse uses the default integer
                // style and the current culture.
                return new ApiVersion(majorVersion, 0);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private DateTime? GetDeprecationDate(ApiVersion version)
    {
        return null;
    }

    private string GetDeprecationMessage(ApiVersion version)
    {
        return null;
    }
}

/// <summary>
/// Information about an API version
/// </summary>
public class ApiVersionInfo
{
    public ApiVersion Version { get; set; } = null!;
    public bool IsSupported { get; set; }
    public bool IsDefault { get; set; }
    public bool IsLatest { get; set; }
    public DateTime? DeprecationDate { get; set; }
    public string DeprecationMessage { get; set; } = null!;
}
