/*
 * Builds the middleware pipeline by scanning all loaded assemblies for concrete IOEliteMiddleware
 * types and sorting them by their MiddlewareOrder stage and priority. Each type is created through
 * the app's services, and Configure is called on those whose ShouldApply accepts the app type.
 * ASP.NET Core runs middleware in the order it is added, so this sort order is the order requests
 * pass through.
 */
using System.Reflection;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Discovers the <see cref="IOEliteMiddleware"/> of the loaded assemblies and configures those that apply
/// to the app type, in stage order, then priority
/// </summary>
public class MiddlewarePipelineOrchestrator
{
    public void ConfigurePipeline(WebApplication app, OeAppType appType)
    {
        var middlewares = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(GetLoadableTypes)
            .Where(type => type.IsClass && !type.IsAbstract && typeof(IOEliteMiddleware).IsAssignableFrom(type))
            .Select(type => (Order: type.GetCustomAttribute<MiddlewareOrderAttribute>(), Type: type))
            .OrderBy(m => m.Order != null ? (int)m.Order.Stage : int.MaxValue)
            .ThenBy(m => m.Order?.Priority ?? 0)
            .Select(m => (IOEliteMiddleware)ActivatorUtilities.GetServiceOrCreateInstance(app.Services, m.Type))
            .Where(middleware => middleware.ShouldApply(appType))
            .ToList();

        // ToList completes the whole scan and filter before the first Configure call.
        foreach (var middleware in middlewares)
        {
            middleware.Configure(app);
        }
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Types that failed to load appear as null entries in this array, and OfType drops
            // them while keeping the rest.
            return exception.Types.OfType<Type>();
        }
    }
}
