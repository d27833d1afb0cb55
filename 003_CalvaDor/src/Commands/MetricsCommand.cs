/*
 * Adds command-line options that turn metric logging on or off for server tasks and for web API
 * requests. Each option handler only queues an operation while the options are parsed, and the
 * multi-operation base class runs the queued work. enable and disable set both flags at once,
 * while tasks= and webapi= each set one flag from a parsed boolean. Each setter writes its
 * configuration value, votes for a restart and logs the new state.
 */
using System;
using Octopus.Core.Configuration;
using Octopus.Core.WebPortal;
using Octopus.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;

namespace CalvaDor.Commands
{
    public class MetricsCommand : AbstractMultiOperationCommand
    {
        public MetricsCommand(IApplicationInstanceSelector instanceSelector, ILog log, Lazy<IDeploymentProcessConfiguration> process, Lazy<INodeWebPortalConfigurationStore> nodeWebPortalConfigurationStore)
            : base(instanceSelector)
        {
            // enable and disable take no value, so the handler ignores v.
            Options.Add("enable", "Turns on all metric logging", v =>
            {
                QueueOperation(() =>
                {
                    SetTaskMetrics(log, process, true);
                    SetWebApiMetrics(log, nodeWebPortalConfigurationStore, true);
                });
            });
            Options.Add("disable", "Turns off all metric logging", v =>
            {
                QueueOperation(() =>
                {
                    SetTaskMetrics(log, process, false);
                    SetWebApiMetrics(log, nodeWebPortalConfigurationStore, false);
                });
            });
            // bool.Parse accepts only true or false, in any case. A value such as tasks=yes throws
            // a FormatException when the queued operation runs, not while the option is parsed.
            Options.Add("tasks=", "Whether to enable logging of tasks metrics", v =>
            {
                QueueOperation(() =>
                {
                    SetTaskMetrics(log, process, bool.Parse(v));
                });
            });
            Options.Add("webapi=", "Whether to enable logging of web api metrics", v =>
            {
                QueueOperation(() =>
                {
                    SetWebApiMetrics(log, nodeWebPortalConfigurationStore, bool.Parse(v));
                });
            });
        }

        /// <summary>
        /// The Lazy wrappers mean a configuration object is only resolved when a queued operation
        /// actually uses it.
        /// </summary>
        void SetTaskMetrics(ILog log, Lazy<IDeploymentProcessConfiguration> process, bool v)
        {
            process.Value.RecordTaskMetrics = v;
            // Every change, including one that sets the current value again, registers a restart
            // vote with the base command.
            VoteForRestart();
            log.Info($"Metric logging for tasks {(v ? "enabled" : "disabled")}");
        }

        void SetWebApiMetrics(ILog log, Lazy<INodeWebPortalConfigurationStore> nodeWebPortalConfigurationStore, bool v)
        {
            nodeWebPortalConfigurationStore.Value.SetRequestMetricLoggingEnabled(v);
            VoteForRestart();
            log.Info($"Metric logging for api requests {(v ? "enabled" : "disabled")}");
        }
    }
}
