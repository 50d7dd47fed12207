namespace TorroZo.Common.Security;

/// <summary>
/// The tenant and user on whose behalf the current request runs
/// </summary>
public interface ITenantContext
{
    string TenantId { get; }

    string UserId { get; }

    IReadOnlyList<string> Roles { get; }

    /// <summary>
    /// Whether both the tenant and the user are known
    /// </summary>
    bool IsValid { get; }
}
