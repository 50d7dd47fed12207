namespace TorroZo.Common.Hosting.Configuration;

/// <summary>
/// Options of the automatic registration of an application's services
/// </summary>
public class DependencyInjectionOptions
{
    /// <summary>
    /// Classes that are not registered automatically
    /// </summary>
    public List<Type> ExcludeServiceTypes { get; set; } = new();
}
