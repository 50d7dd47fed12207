/*
 * Records HTTP request metrics and serves a plain-text /metrics endpoint. Each request passing
 * through InvokeAsync adds to a request counter, adds to an error counter when the status is not
 * 2xx or 3xx, and records its duration in a histogram. These instruments all belong to a Meter
 * named torrozo.http.server and carry method, path and status tags. Configure adds the middleware
 * to the pipeline and maps /metrics. That endpoint resolves a separate PrometheusMiddleware from
 * dependency injection, which ConfigureAppTypeServices registers as a singleton for web app types
 * with a no-op next delegate. HandleMetricsAsync writes text in the Prometheus exposition format.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using TorroZo.Common.Hosting.AspNetCore.Pipeline;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.AspNetCore.Metrics
{
    /// <summary>
    /// The attribute gives the pipeline this middleware's stage, Metrics, and its number within
    /// that stage.
    /// </summary>
    [MiddlewareOrder(MiddlewarePipelineStage.Metrics, 10)]
    public class PrometheusMiddleware : IOEliteMiddleware
    {
        private readonly Counter<long> _errorRequests;
        private readonly Microsoft.Extensions.Logging.ILogger<PrometheusMiddleware> _logger;
        private readonly RequestDelegate _next;
        private readonly Histogram<double> _requestDuration;
        private readonly Counter<long> _totalRequests;

        public PrometheusMiddleware(RequestDelegate next, Microsoft.Extensions.Logging.ILogger<PrometheusMiddleware> logger, IServiceProvider serviceProvider)
        {
            _next = next;
            _logger = logger;

            // Each instance creates its own Meter under the same name. The pipeline instance and
            // the DI singleton therefore each own separate instruments, and only the pipeline
            // instance sees real traffic.
            var meter = new Meter("torrozo.http.server");
            _totalRequests = meter.CreateCounter<long>("torrozo_http_requests_total", null, "Total number of HTTP requests");
            _errorRequests = meter.CreateCounter<long>("torrozo_http_errors_total", null, "Total number of HTTP error responses");
            // The histogram declares its unit as "s" to match the seconds recorded in InvokeAsync.
            // The counters declare no unit.
            _requestDuration = meter.CreateHistogram<double>("torrozo_http_request_duration_seconds", "s", "HTTP request duration in seconds");
        }

        /// <summary>
        /// UseMiddleware builds its own instance with the real next delegate. The mapped endpoint
        /// uses the DI-registered instance instead.
        /// </summary>
        public void Configure(WebApplication app)
        {
            app.UseMiddleware<PrometheusMiddleware>();
            app.MapPrometheusMetrics();
        }

        public bool ShouldApply(Infrastructure.OeAppType appType)
        {
            // The middleware is used only for app types that report themselves as web
            // applications.
            return appType.IsWebApplication();
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var startTime = DateTime.UtcNow;

            // Because of the finally block, metrics are recorded even when a later middleware
            // throws. In that case the status tag holds whatever status the response had at that
            // moment.
            try
            {
                await _next(context);
            }
            finally
            {
                var duration = DateTime.UtcNow - startTime;
                var elapsedSeconds = duration.TotalSeconds;
                var statusCode = context.Response.StatusCode;
                // Statuses from 200 to 399 count as success. For example, 304 counts as a success,
                // while 404 and 500 each add one to the error counter.
                var isSuccess = statusCode >= 200 && statusCode < 400;

                // The path tag holds the raw request path. Distinct paths such as /orders/1 and
                // /orders/2 therefore produce separate tag combinations.
                var tags = new KeyValuePair<string, object?>[]
                {
                    new("method", context.Request.Method),
                    new("path", context.Request.Path.Value ?? string.Empty),
                    new("status", statusCode.ToString())
                };

                _totalRequests.Add(1, tags);
                if (!isSuccess)
                {
                    _errorRequests.Add(1, tags);
                }

                _requestDuration.Record(elapsedSeconds, tags);

                _logger.LogDebug("Prometheus metric recorded: method={Method} path={Path} status={Status} duration={Duration}s",
                    context.Request.Method, context.Request.Path, statusCode, elapsedSeconds);
            }
        }

        public async Task HandleMetricsAsync(HttpContext context)
        {
            // MapGet already routes only GET requests to this handler. This check covers any other
            // caller, answering with 405 and an empty body.
            if (context.Request.Method != HttpMethods.Get)
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }

            // The three HTTP instruments get HELP and TYPE lines only. Their recorded values are
            // not read here, so no sample lines follow them.
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("# HELP torrozo_http_requests_total Total number of HTTP requests");
            sb.AppendLine("# TYPE torrozo_http_requests_total counter");
            sb.AppendLine("# HELP torrozo_http_errors_total Total number of HTTP error responses");
            sb.AppendLine("# TYPE torrozo_http_errors_total counter");
            sb.AppendLine("# HELP torrozo_http_request_duration_seconds HTTP request duration in seconds");
            sb.AppendLine("# TYPE torrozo_http_request_duration_seconds histogram");

            // Add basic uptime metric
            sb.AppendLine("# HELP torrozo_uptime_seconds Uptime in seconds");
            sb.AppendLine("# TYPE torrozo_uptime_seconds gauge");
            using var process = Process.GetCurrentProcess();
            // The process start time is converted to UTC before subtracting. For example, a
            // process that started 90.5 seconds ago is written as "torrozo_uptime_seconds 90.50".
            var uptime = (DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalSeconds;
            sb.AppendLine($"torrozo_uptime_seconds {uptime:F2}");

            // If reading the GC figures throws, those lines are dropped and the rest of the
            // response is still sent.
            try
            {
                // Basic Environment metrics feasible out-of-the-box
                var gcCollections = GC.CollectionCount(0);
                sb.AppendLine("# HELP dotnet_gc_collections_gen0 Gen0 GC collections");
                sb.AppendLine("# TYPE dotnet_gc_collections_gen0 counter");
                sb.AppendLine($"dotnet_gc_collections_gen0 {gcCollections}");

                // Passing false means no garbage collection is forced, so the figure is the
                // current estimate of managed heap bytes.
                var memoryBytes = GC.GetTotalMemory(false);
                sb.AppendLine("# HELP dotnet_memory_bytes Total allocated memory bytes");
                sb.AppendLine("# TYPE dotnet_memory_bytes gauge");
                sb.AppendLine($"dotnet_memory_bytes {memoryBytes}");
            }
            catch
            {
                // Ignore environment metric failures
            }

            context.Response.StatusCode = StatusCodes.Status200OK;
            // This content type names version 0.0.4 of the Prometheus text format.
            context.Response.ContentType = "text/plain; version=0.0.4; charset=utf-8";
            await context.Response.WriteAsync(sb.ToString());
        }
    }

    public static class PrometheusExtensions
    {
        /// <summary>
        /// This method adds only the middleware. It does not map the /metrics endpoint.
        /// </summary>
        public static IApplicationBuilder UsePrometheusMetrics(this IApplicationBuilder app)
        {
            return app.UseMiddleware<PrometheusMiddleware>();
        }

        public static IEndpointRouteBuilder MapPrometheusMetrics(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet("/metrics", async context =>
            {
                // The instance is resolved on every request. GetRequiredService throws if no
                // PrometheusMiddleware is registered.
                var middleware = context.RequestServices.GetRequiredService<PrometheusMiddleware>();
                await middleware.HandleMetricsAsync(context);
            });

            return endpoints;
        }
    }
}
