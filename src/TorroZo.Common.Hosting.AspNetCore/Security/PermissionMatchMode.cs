namespace TorroZo.Common.Hosting.AspNetCore.Security;

/// <summary>How multiple required permissions for an endpoint are combined.</summary>
public enum PermissionMatchMode
{
    /// <summary>The caller passes with any one of the required permissions.</summary>
    Any,
    /// <summary>The caller must hold every required permission.</summary>
    All
}
