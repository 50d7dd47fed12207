using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using TorroZo.Common.Security;

namespace TorroZo.Common.Hosting.AspNetCore.Security;

/// <summary>
/// HTTP-specific tenant context implementation that extracts tenant information from the current HTTP request.
/// </summary>
public class HttpTenantContext : ITenantContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpTenantContext(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Gets the tenant ID from the current HTTP user claims.
    /// Searches for common tenant identification claims.
    /// </summary>
    public string TenantId => GetTenantId();

    /// <summary>
    /// Gets the user ID from the current HTTP user claims.
    /// Searches for standard user identification claims.
    /// </summary>
    public string UserId => GetUserId();

    /// <summary>
    /// Gets the roles from the current HTTP user claims.
    /// </summary>
    public IReadOnlyList<string> Roles => GetRoles();

    /// <summary>
    /// Gets whether the tenant context is valid (has both tenant and user IDs).
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(TenantId) && !string.IsNullOrEmpty(UserId);

    /// <summary>
    /// Returns null, not empty, when there is no current request or the user is unauthenticated,
    /// which makes IsValid false. Claims are re-read on every property access. Precedence is
    /// tenant_id, then tenant, then region, and only the first claim of the first type found is
    /// used.
    /// </summary>
    private string GetTenantId()
    {
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return null;

        // Try multiple common tenant claim types
        var tenantClaim = user.FindFirst("tenant_id") ??
                         user.FindFirst("tenant") ??
                         user.FindFirst("region");

        return tenantClaim?.Value;
    }

    /// <summary>
    /// Same null rules as the tenant lookup. NameIdentifier wins over sub, which wins over user_id.
    /// </summary>
    private string GetUserId()
    {
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return null;

        // Try standard user ID claims
        var userIdClaim = user.FindFirst(ClaimTypes.NameIdentifier) ??
                         user.FindFirst("sub") ??
                         user.FindFirst("user_id");

        return userIdClaim?.Value;
    }

    /// <summary>
    /// Never returns null; an unauthenticated user gets an empty array. Standard role claims are
    /// kept as found, including duplicates and empty values.
    /// </summary>
    private IReadOnlyList<string> GetRoles()
    {
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return Array.Empty<string>();

        var roleClaims = user.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList();

        // Also check custom role claims
        foreach (var customRoleClaim in user.FindAll("role"))
        {
            // A custom "role" value is added only if it is non-empty and not already listed. The
            // comparison is ordinal and case-sensitive, so "Admin" and "admin" both appear.
            if (!string.IsNullOrEmpty(customRoleClaim.Value) && !roleClaims.Contains(customRoleClaim.Value))
            {
                roleClaims.Add(customRoleClaim.Value);
            }
        }

        return roleClaims;
    }
}
