using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TorroZo.Common.Hosting.AspNetCore.Security;

/// <summary>
/// Specifies that the method or class requires specific permissions to access
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequirePermissionAttribute : Attribute, IAuthorizationFilter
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
        // An explicit null array becomes empty.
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

    /// <summary>
    /// Challenges an unauthenticated caller and forbids one whose 'permission' claims do not match
    /// </summary>
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // When several attributes are applied, each runs as its own filter, so every one must be
        // satisfied.
        var user = context.HttpContext.User;
        // Unauthenticated callers get a 401 challenge. Authenticated callers who lack permissions
        // get 403.
        if (user.Identity?.IsAuthenticated != true)
        {
            context.Result = new ChallengeResult();
            return;
        }

        // Claim values are compared exactly and case-sensitively, using claims of type
        // "permission".
        var held = user.FindAll("permission").Select(claim => claim.Value).ToHashSet();
        // With empty Permissions, All permits everyone and Any forbids everyone.
        var permitted = MatchMode == PermissionMatchMode.All
            ? Permissions.All(held.Contains)
            : Permissions.Any(held.Contains);
        if (!permitted)
        {
            context.Result = new ForbidResult();
        }
    }
}
