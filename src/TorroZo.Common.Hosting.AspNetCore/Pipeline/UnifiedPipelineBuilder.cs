/*
 * Collects caller-supplied hooks for two host lifecycle stages and for three middleware stages,
 * each with an integer priority, and hands them back grouped by stage. Every public Add method
 * funnels into one of two private appenders, which store a record in one of two lists and return
 * the builder so calls can be chained. The internal getters filter a list by stage and sort
 * ascending by priority, so lower numbers come first. OrderBy is stable, so equal priorities keep
 * their registration order. The builder only stores the actions and never runs them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.AspNetCore.Pipeline.Core;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Pipeline;

/// <summary>
/// Builder for configuring the unified pipeline
/// </summary>
public class UnifiedPipelineBuilder
{
    #region Private Fields

    /// <summary>
    /// Actions are stored as object because the two lifecycle stages take different delegate types,
    /// IHostApplicationBuilder versus IHost; the stage on each record tells which type it holds.
    /// </summary>
    private readonly List<LifecycleAction> _lifecycleActions = new();
    private readonly List<MiddlewareRegistration> _middlewares = new();

    #endregion

    #region Lifecycle Actions (Service Configuration Phase)

    /// <summary>
    /// Add action to execute before service configuration
    /// </summary>
    public UnifiedPipelineBuilder AddBeforeServiceConfiguration(
        Action<IHostApplicationBuilder> action,
        int priority = 0)
    {
        return AddLifecycleAction(LifecycleStage.BeforeServiceConfiguration, action, priority);
    }

    /// <summary>
    /// Add action to execute after service configuration (services are registered)
    /// </summary>
    public UnifiedPipelineBuilder AddAfterServiceConfiguration(
        Action<IHost> action,
        int priority = 0)
    {
        return AddLifecycleAction(LifecycleStage.AfterServiceConfiguration, action, priority);
    }

    #endregion

    #region Middleware Registrations (Middleware Chain)

    /// <summary>
    /// Add middleware to execute before authentication
    /// </summary>
    public UnifiedPipelineBuilder AddBeforeAuthentication(
        Action<WebApplication> middleware,
        int priority = 0)
    {
        return AddMiddleware(MiddlewarePipelineStage.BeforeAuthentication, middleware, priority);
    }

    /// <summary>
    /// Add middleware to execute after authentication
    /// </summary>
    public UnifiedPipelineBuilder AddAfterAuthentication(
        Action<WebApplication> middleware,
        int priority = 0)
    {
        return AddMiddleware(MiddlewarePipelineStage.AfterAuthentication, middleware, priority);
    }

    /// <summary>
    /// Add middleware to execute after authorization
    /// </summary>
    public UnifiedPipelineBuilder AddAfterAuthorization(
        Action<WebApplication> middleware,
        int priority = 0)
    {
        return AddMiddleware(MiddlewarePipelineStage.AfterAuthorization, middleware, priority);
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Both lifecycle adders call this, and the stage they pass is the only record of which
    /// delegate type the object holds.
    /// </summary>
    private UnifiedPipelineBuilder AddLifecycleAction(
        LifecycleStage stage,
        object action,
        int priority)
    {
        _lifecycleActions.Add(new LifecycleAction(stage, action, priority));
        return this;
    }

    private UnifiedPipelineBuilder AddMiddleware(
        MiddlewarePipelineStage stage,
        Action<WebApplication> middleware,
        int priority)
    {
        _middlewares.Add(new MiddlewareRegistration(stage, middleware, priority));
        return this;
    }

    #endregion

    #region Internal Methods

    internal IEnumerable<LifecycleAction> GetLifecycleActionsByStage(LifecycleStage stage)
    {
        // Deferred query: it is evaluated only when enumerated, so registrations added after this
        // call but before enumeration are still included. Example: priorities 5, -1 and 0 come
        // back as -1, 0, 5.
        return _lifecycleActions
            .Where(a => a.Stage == stage)
            .OrderBy(a => a.Priority);
    }

    internal IEnumerable<MiddlewareRegistration> GetMiddlewaresByStage(
        MiddlewarePipelineStage stage)
    {
        // Same ordering rule as the lifecycle actions: a negative priority places middleware ahead
        // of the default 0 within its stage.
        return _middlewares
            .Where(m => m.Stage == stage)
            .OrderBy(m => m.Priority);
    }

    #endregion
}
