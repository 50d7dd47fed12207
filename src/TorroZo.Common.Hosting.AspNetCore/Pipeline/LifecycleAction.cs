namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// An action to run at a lifecycle stage: an <c>Action&lt;IHostApplicationBuilder&gt;</c> before service
/// configuration, an <c>Action&lt;IHost&gt;</c> after it
/// </summary>
public class LifecycleAction
{
    public LifecycleAction(LifecycleStage stage, object action, int priority)
    {
        Stage = stage;
        Action = action;
        Priority = priority;
    }

    public LifecycleStage Stage { get; }

    public object Action { get; }

    public int Priority { get; }
}
