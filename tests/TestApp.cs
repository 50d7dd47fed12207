/*
 * The application the tests run: config classes whose names select the app type, services for
 * registration, a model transformer, controllers under /probe and /versioned, and marking
 * middleware. Each ProbeController action carries the attribute a test checks, such as a policy, a
 * permission rule, an output formatter bypass or a transformation context.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TorroZo.Common.Hosting.AspNetCore.Attributes;
using TorroZo.Common.Hosting.AspNetCore.Extensions;
using TorroZo.Common.Hosting.AspNetCore.Pipeline;
using TorroZo.Common.Hosting.AspNetCore.Security;
using TorroZo.Common.Hosting.AspNetCore.Swagger;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.ModelTransformation;
using TorroZo.Common.Security;

namespace TorroZo.Tests;

// The services' configurations: the class name gives the app type
public class TorroZoApiServiceConfig : IAppConfig
{
    /// <summary>
    /// Bound from configuration; StartTests sets it with --Greeting=hello.
    /// </summary>
    public string Greeting { get; set; } = string.Empty;
}

public class ApiServiceV1_0Config : IAppConfig;

public class ApiServiceV1_1Config : IAppConfig;

public class PlatformConfig : IAppConfig;

public class ObeliskConfig : IAppConfig;

public class SterlingConfig : IAppConfig;

public class KortexConfig : IAppConfig;

public class OriginConfig : IAppConfig;

// An application's own services, registered by their I+Name interface
public interface IFooService;

public class FooService : IFooService;

public interface IExcludedService;

public class ExcludedService : IExcludedService;

public class Customer : ITransformable
{
    /// <summary>
    /// The defaults give every new Customer the same values, so actions can return new() with a
    /// full body.
    /// </summary>
    public int Id { get; set; } = 7;

    public string Name { get; set; } = "Ada";

    public string Email { get; set; } = "ada@example.com";
}

/// <summary>
/// A response type without a parameterless constructor
/// </summary>
public record Badge(string Label);

/// <summary>
/// Leaves the email out for the "customer-summary" context and for GET:/probe/customers/{id}, and of each customer of GET:/probe/customers
/// </summary>
public class CustomerSummaryTransformer : IModelTransformer
{
    /// <summary>
    /// The or pattern binds tighter than &amp;&amp;, which binds tighter than ||: a Customer
    /// matches two contexts, while a List&lt;Customer&gt; matches only the list route.
    /// </summary>
    public bool CanTransform(object model, TransformationContext context) =>
        model is Customer && context.ContextIdentifier is "customer-summary" or "GET:/probe/customers/{id}"
        || model is List<Customer> && context.ContextIdentifier is "GET:/probe/customers";

    public object Transform(object model, TransformationContext context)
    {
        // A list is transformed customer by customer into a new list of summaries.
        if (model is List<Customer> customers)
            return customers.Select(customer => Transform(customer, context)).ToList();
        var customer = (Customer)model;
        // For a Customer with Id 7, the summary holds Id 7 and the name, without the email.
        return new { customer.Id, customer.Name };
    }
}

[ApiController]
[Route("probe")]
[Tags("Diagnostics")]
public class ProbeController : ControllerBase
{
    [HttpGet]
    public object Get() => new { message = "pong" };

    [HttpGet("missing")]
    public IActionResult Missing() => NotFound("no such customer");

    [HttpGet("plain")]
    [BypassApiOutputFormatter]
    public object Plain() => new { name = "plain", items = Enumerable.Range(0, 50) };

    [HttpPost("echo")]
    public Customer Echo([FromBody] Customer customer) => customer;

    [HttpGet("tenant")]
    public object Tenant([FromServices] ITenantContext tenant) =>
        new { tenant.TenantId, tenant.UserId, tenant.Roles, tenant.IsValid };

    [HttpGet("admin")]
    [Authorize("PlatformRole_GlobalAdmin")]
    public object Admin() => "admin";

    [HttpGet("config")]
    [Authorize("ConfigRead")]
    public object Config() => "config";

    [HttpGet("permission/one")]
    [RequirePermission("a")]
    public object PermissionOne() => "one";

    [HttpGet("permission/any")]
    [RequirePermission(PermissionMatchMode.Any, "a", "b")]
    public object PermissionAny() => "any";

    [HttpGet("permission/all")]
    [RequirePermission(PermissionMatchMode.All, "a", "b")]
    public object PermissionAll() => "all";

    [HttpGet("customer")]
    [TransformedResponse(typeof(Customer), 200, "customer-summary")]
    public Customer Summary() => new();

    [HttpGet("customer-type")]
    [TransformedResponseType(typeof(Customer), "customer-summary")]
    public Customer SummaryType() => new();

    [HttpGet("badge")]
    [TransformedResponse(typeof(Badge), 200, "badge")]
    public Badge GetBadge() => new("gold");

    [HttpGet("customers")]
    public List<Customer> All() => [new()];

    [HttpGet("customers/{id}")]
    public Customer ById(int id) => new() { Id = id };

    [HttpGet("customers/{id}/full")]
    public Customer Full(int id) => new() { Id = id };
}

[ApiController]
[Route("versioned")]
[ApiVersion("1.0")]
[ApiVersion("2.0")]
public class VersionedController : ControllerBase
{
    [HttpGet]
    [MapToApiVersion("1.0")]
    public object One() => "one:" + ApiVersioningExtensions.GetRequestedApiVersion(HttpContext);

    [HttpGet("two")]
    [MapToApiVersion("2.0")]
    public object Two() => "two:" + ApiVersioningExtensions.GetRequestedApiVersion(HttpContext);
}

/// <summary>
/// Discovered middleware that marks the response with its name, for Sterling services only
/// </summary>
public abstract class MarkingMiddleware(string name, OeAppType appliesTo) : IOEliteMiddleware
{
    /// <summary>
    /// Appends the name to X-Order before calling the next middleware, so the header lists
    /// middleware in run order.
    /// </summary>
    public void Configure(WebApplication app) => app.Use((context, next) =>
    {
        context.Response.Headers.Append("X-Order", name);
        return next(context);
    });

    /// <summary>
    /// Applies only to the one app type given to the constructor.
    /// </summary>
    public bool ShouldApply(OeAppType appType) => appType == appliesTo;
}

/// <summary>
/// Shares its stage with EarlyMiddleware, and priority 2 puts it after priority 1.
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.AfterAuthorization, 2)]
public class LateMiddleware() : MarkingMiddleware("late", OeAppType.Sterling);

[MiddlewareOrder(MiddlewarePipelineStage.AfterAuthorization, 1)]
public class EarlyMiddleware() : MarkingMiddleware("early", OeAppType.Sterling);

[MiddlewareOrder(MiddlewarePipelineStage.BeforeAuthentication)]
public class FirstMiddleware() : MarkingMiddleware("first", OeAppType.Sterling);

/// <summary>
/// Does not apply to Sterling, so its name never appears in the Sterling test.
/// </summary>
[MiddlewareOrder(MiddlewarePipelineStage.BeforeAuthentication)]
public class KortexOnlyMiddleware() : MarkingMiddleware("kortex", OeAppType.Kortex);
