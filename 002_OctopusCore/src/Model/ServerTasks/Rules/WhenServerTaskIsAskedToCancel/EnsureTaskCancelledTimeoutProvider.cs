/*
 * Supplies the cancel-confirmation wait: the OCTOPUS__Task_V2_Pipeline_Cancellation_Timeout_s
 * environment variable in seconds, or 300 seconds if it is unset, re-read on each access of the
 * default.
 */
using System;
using Octopus.Core.Properties;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.Model.ServerTasks.Rules.WhenServerTaskIsAskedToCancel
{
    public class EnsureTaskCancelledTimeoutProvider
    {
        static public TimeSpan CancellationTimeoutDefault => TimeSpan.FromSeconds(EnvironmentVariables.TryGet<int>("OCTOPUS__Task_V2_Pipeline_Cancellation_Timeout_s") ?? 5 * 60);
        public TimeSpan CancellationTimeout { get; set; } = CancellationTimeoutDefault;

    }
}
