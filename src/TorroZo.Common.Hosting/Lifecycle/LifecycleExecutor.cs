namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// A step of an application's lifecycle
/// </summary>
public interface ILifecyclePhase
{
    Task ExecuteAsync(LifecycleContext context);
}

/// <summary>
/// Runs the lifecycle phases in the order they were added
/// </summary>
public class LifecycleExecutor
{
    private readonly List<ILifecyclePhase> _phases = new();

    public void AddPhase(ILifecyclePhase phase)
    {
        _phases.Add(phase);
    }

    /// <summary>
    /// Phases come out in the order they were added.
    /// </summary>
    public IEnumerable<ILifecyclePhase> GetOrderedPhases()
    {
        return _phases;
    }

    /// <summary>
    /// Each phase finishes before the next starts. An exception stops the remaining phases and
    /// reaches the caller.
    /// </summary>
    public async Task ExecuteAsync(LifecycleContext context)
    {
        foreach (var phase in _phases)
        {
            await phase.ExecuteAsync(context);
        }
    }
}
