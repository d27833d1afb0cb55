/*
 * Logs request, error and task-completion metrics to a dedicated NLog logger as comma-separated
 * "key": value pairs led by a metricType field. RecordNancyMetrics hooks the Nancy pipelines. The
 * before-request hook raises a shared active-request counter and stamps the start time into the
 * context items. The after-request and error hooks read that stamp through AddRequestInfo, log the
 * result and lower the counter. RecordTask is called separately with a server task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Nancy;
using Nancy.Bootstrapper;
using NLog;
using NLog.Config;
using Octopus.Core.Model.ServerTasks;
using Octopus.Shared.Util;

namespace CalvaDor
{
    static class MetricsReporter
    {
        /// <summary>
        /// Context item key under which the before-request hook stores the start time as
        /// DateTime.Now ticks.
        /// </summary>
        const string RequestStartTime = "__Metrics.RequestStartTime__";

        const string MetricType_ApiRequest = "apiRequest";
        const string MetricType_ApiException = "apiException";
        const string MetricType_RequestCount = "requestCount";
        const string MetricType_TaskCompleted = "taskCompleted";

        /// <summary>
        /// Must equal the logger name pattern of a rule in the NLog configuration, which
        /// AssertConfigurationIsCorrect checks.
        /// </summary>
        const string LoggerName = "MetricsLogger";

        static readonly Logger metricsLog = LogManager.GetLogger(LoggerName);

        /// <summary>
        /// Used only in the help text; when there is no entry assembly the Path calls yield null
        /// and "*" is used.
        /// </summary>
        static readonly string? EntryExecutable = Path.ChangeExtension(Path.GetFileName(Assembly.GetEntryAssembly()?.FullLocalPath()), "exe") ?? "*";
        static readonly string? HelpMessage = $"The {EntryExecutable}.nlog file should have a rule matching the name MetricsLogger where log messages are restricted to the log file, never written to stdout or stderr.";

        /// <summary>
        /// Counts requests that have passed the before-request hook but not yet the after-request
        /// or error hook; it is changed only through Interlocked.
        /// </summary>
        static int count;

        public static void AssertConfigurationIsCorrect()
        {
            if (LogManager.Configuration == null)
            {
                // Not using nlog config
                return;
            }

            // SingleOrDefault throws if two rules use exactly this pattern, and a wildcard pattern
            // that would also match does not count.
            var rule = LogManager.Configuration.LoggingRules.SingleOrDefault(r => r.LoggerNamePattern == LoggerName);
            if (rule == null)
            {
                throw new Exception("It looks like the MetricsLogger logging rule is not configured. " + HelpMessage);
            }
        }

        /// <summary>
        /// Numbers are written bare and anything else is quoted without escaping, so 42 stays 42,
        /// GET becomes "GET" and an enum such as a task state is quoted by name.
        /// </summary>
        static string FormatValue(object value)
        {
            bool isNumber = value is sbyte
                            || value is byte
                            || value is short
                            || value is ushort
                            || value is int
                            || value is uint
                            || value is long
                            || value is ulong
                            || value is float
                            || value is double
                            || value is decimal;
            if (!isNumber)
            {
                return "\"" + value + "\"";
            }
            return value.ToString();
        }

        static void RecordMetric(LogLevel level, string metricType, IDictionary<string, object> metrics)
        {
            // Pairs are sorted by key so each line of a metric type has the same field order, e.g.
            // "metricType": "apiRequest", "method": "GET", "requestPath": "/api",
            // "responseStatus": 200 (an enum, so written by name, not as a number).
            metricsLog.Log(level, "\"metricType\": \"" + metricType + "\", " + string.Join(", ", metrics.OrderBy(kv => kv.Key).Select(kv => "\"" + kv.Key + "\": " + FormatValue(kv.Value))));
        }

        static void RecordMetric(LogLevel level, string metricType, params (string?, object?)[] metrics)
        {
            metricsLog.Log(level, "\"metricType\": \"" + metricType + "\", " + string.Join(", ", metrics.OrderBy(t => t.Item1).Select(t => "\"" + t.Item1 + "\": " + FormatValue(t.Item2))));
        }

        static void AddRequestInfo(IDictionary<string, object> dictionary, NancyContext? ctx)
        {
            dictionary.Add("method", ctx.Request.Method!);
            dictionary.Add("requestPath", ctx.Request.Path!);

            // Content length is recorded only for methods that carry a body.
            if (ctx.Request.Method.ToUpper() == "POST" || ctx.Request.Method.ToUpper() == "PUT" || ctx.Request.Method.ToUpper() == "PATCH")
            {
                dictionary.Add("requestContentLength", ctx.Request.Headers.ContentLength);
            }

            // requestTime is elapsed time in 100-nanosecond ticks and is left out when no start
            // stamp is found.
            if (ctx.Items.TryGetValue(RequestStartTime, out var value) && value is long requestStartTicks)
            {
                dictionary.Add("requestTime", DateTime.Now.Ticks - requestStartTicks);
            }
            // Removing the stamp means a later call for the same context finds no start time and
            // leaves requestTime out.
            ctx.Items.Remove(RequestStartTime);
        }

        static void IncrementRequestCount()
        {
            var newCount = Interlocked.Increment(ref count); // atomic incr
            RecordMetric(LogLevel.Info, MetricType_RequestCount, ("activeRequests", newCount));
        }

        static void DecrementRequestCount()
        {
            var newCount = Interlocked.Decrement(ref count); // atomic decr
            RecordMetric(LogLevel.Info, MetricType_RequestCount, ("activeRequests", newCount));
        }

        public static void RecordNancyMetrics(IPipelines pipelines)
        {
            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                IncrementRequestCount();
                ctx.Items[RequestStartTime] = DateTime.Now.Ticks;
                return null;
            });

            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                var dict = new Dictionary<string, object> {{"responseStatus", ctx.Response.StatusCode}};
                AddRequestInfo(dict, ctx);
                RecordMetric(LogLevel.Info, MetricType_ApiRequest, dict);
                DecrementRequestCount();
            });

            // Backslashes are doubled before CR and LF become \r and \n, so the backslashes those
            // replacements add are not doubled again.
            pipelines.OnError.AddItemToEndOfPipeline((ctx, ex) =>
            {
                // We need to escape and remove newlines because otherwise the log formatter will split this into multiple messages
                var exceptionString = ex.ToString().Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
                var dict = new Dictionary<string, object>
                {
                    {"exceptionType", ex.GetType().FullName!},
                    {"exceptionMessage", ex.Message},
                    {"exception", exceptionString}
                };
                AddRequestInfo(dict, ctx);
                RecordMetric(LogLevel.Error, MetricType_ApiException, dict);
                DecrementRequestCount();
                return null;
            });
        }

        /// <summary>
        /// Logs one taskCompleted line with duration and wait time in ticks; start and completion
        /// times are added only when the task has them.
        /// </summary>
        public static void RecordTask(ServerTask task)
        {
            var dict = new Dictionary<string, object>()
            {
                {"taskId", task.Id},
                {"taskName", task.Name},
                {"state", task.State},
                {"queueTime", task.QueueTime!},
                {"duration", task.GetDuration().Ticks},
                {"waitTime", task.GetWaitTime().Ticks}
            };

            if (task.StartTime.HasValue)
                dict.Add("startTime", task.StartTime.Value.Ticks);
            if (task.CompletedTime.HasValue)
                dict.Add("completedTime", task.CompletedTime.Value.Ticks);

            RecordMetric(LogLevel.Info, MetricType_TaskCompleted, dict);
        }
    }
}
