namespace TorroZo.Common.Hosting.AspNetCore.Attributes;

/// <summary>
/// Marks a controller or action so the TorroZo API output formatting filter leaves its result untouched.
/// </summary>
/// <remarks>
/// Apply this attribute to endpoints that already produce a fully-wrapped TorroZo envelope - for
/// example responses shaped as <c>IRestResult&lt;T&gt;</c> or <c>TorroZoResponse&lt;T&gt;</c> - so the
/// framework's result filter does not wrap them a second time.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class BypassApiOutputFormatterAttribute : Attribute
{
}
