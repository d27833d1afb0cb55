/*
 * Holds the settings for a health-check task: which machines to check, an optional scope by
 * environment, worker pool or machine policy, an overall timeout and a per-machine timeout, and
 * whether only connectivity is tested.
 */
using System;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthCheckTaskArguments
    {
        private static readonly TimeSpan DefaultTotalTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DefaultMachineTimeout = TimeSpan.FromMinutes(1);
        private string restrictedTo;

        public HealthCheckTaskArguments()
        {
            // The timeouts start at five minutes overall and one minute per machine; callers may
            // overwrite them or set them to null.
            Timeout = DefaultTotalTimeout;
            MachineTimeout = DefaultMachineTimeout;
        }

        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();

        public string RestrictedTo
        {
            // A stored value is returned only if the Health task lists it as allowed. Otherwise
            // the scope is inferred from the first non-blank id, checked in the order environment,
            // worker pool, machine policy, falling back to Unlimited. For example, an unlisted
            // stored value with WorkerPoolId and MachinePolicyId both set yields Workers.
            get
            {
                if (BuiltInTasks.Health.CanBeRestrictedTo().Contains(restrictedTo))
                    return restrictedTo;

                if (!string.IsNullOrWhiteSpace(EnvironmentId))
                    return "DeploymentTargets";

                if (!string.IsNullOrWhiteSpace(WorkerPoolId))
                    return "Workers";

                if (!string.IsNullOrWhiteSpace(MachinePolicyId))
                    return "Policies";

                return "Unlimited";
            }
            set => restrictedTo = value;
        }

        public string EnvironmentId { get; set; }
        public string WorkerPoolId { get; set; }
        public string MachinePolicyId { get; set; }
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? MachineTimeout { get; set; }
        public bool OnlyTestConnection { get; set; }
    }
}
