namespace TorroZo.Common.Hosting.AspNetCore.Security;

/// <summary>
/// Specifies that the method or class requires specific permissions to access
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequirePermissionAttribute : Attribute
{
    /// <summary>
    /// Creates a new RequirePermissionAttribute
    /// </summary>
    /// <param name="permission">Required permission</param>
    public RequirePermissionAttribute(string permission)
        : this(PermissionMatchMode.Any, [permission])
    { }

    /// <summary>
    /// Creates a new RequirePermissionAttribute with multiple permissions
    /// </summary>
    /// <param name="matchMode">How to match multiple permissions</param>
    /// <param name="permissions">Required permissions</param>
    public RequirePermissionAttribute(PermissionMatchMode matchMode, params string[] permissions)
    {
        Permissions = permissions ?? [];
        MatchMode = matchMode;
    }

    /// <summary>
    /// Required permissions
    /// </summary>
    public string[] Permissions { get; }

    /// <summary>
    /// How to match multiple permissions
    /// </summary>
    public PermissionMatchMode MatchMode { get; }
}
