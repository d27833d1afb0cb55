/*
 * Argument bag for a health-check server task: which machines, environment, worker pool or machine
 * policy to check, how long to wait overall and per machine, and whether only the connection is
 * tested. The static factories set HealthCheckApplicability together with the matching selector.
 * RestrictedTo derives a scope label from whichever selector is set, unless the stored label is
 * one that BuiltInTasks.Health accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.ServerTasks.HealthChecks
{
    public class HealthCheckTaskArguments
    {
        /// <summary>
        /// The constructor applies these defaults: five minutes for the whole task and one minute
        /// per machine. Both properties are nullable, so callers may still clear them.
        /// </summary>
        static readonly TimeSpan DefaultTotalTimeout = TimeSpan.FromMinutes(5);
        static readonly TimeSpan DefaultMachineTimeout = TimeSpan.FromMinutes(1);
        
        string restrictedTo;

        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();

        
        public HealthCheckTaskArguments()
        {
            Timeout = DefaultTotalTimeout;
            MachineTimeout = DefaultMachineTimeout;
            HealthCheckApplicability = HealthCheckApplicability.Everything;
        }

        public string RestrictedTo
        {
            get
            {
                // Precedence is a recognised explicit value, then EnvironmentId, WorkerPoolId and
                // MachinePolicyId. For example, an unrecognised value with only WorkerPoolId set
                // yields "Workers", and nothing set yields "Unlimited".
                if (BuiltInTasks.Health.CanBeRestrictedTo().Contains(restrictedTo))
                    return restrictedTo;
                if (EnvironmentId != null)
                    return "DeploymentTargets";
                if (WorkerPoolId != null)
                    return "Workers";
                if (!string.IsNullOrWhiteSpace(MachinePolicyId))
                    return "Policies";
                return "Unlimited";
            }
            set => restrictedTo = value;
        }

        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public WorkerPoolId WorkerPoolId { get; set; }
        public string MachinePolicyId { get; set; }
        public HealthCheckApplicability HealthCheckApplicability { get; set; }
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? MachineTimeout { get; set; }

        public bool OnlyTestConnection { get; set; }

        /// <summary>
        /// Single-machine check: applicability is SingleMachine and MachineIds holds just that
        /// machine's id.
        /// </summary>
        public static HealthCheckTaskArguments ForMachine(Machine machine)
        {
            var arguments = new HealthCheckTaskArguments
            {
                HealthCheckApplicability = HealthCheckApplicability.SingleMachine
            };

            arguments.MachineIds.Add(machine.Id);

            return arguments;
        }

        /// <summary>
        /// Unlike ForMachine, this keeps applicability at Everything while still listing the given
        /// ids. An empty sequence leaves MachineIds empty.
        /// </summary>
        public static HealthCheckTaskArguments ForMachines(IEnumerable<Machine> machines)
        {
            var arguments = new HealthCheckTaskArguments
            {
                HealthCheckApplicability = HealthCheckApplicability.Everything
            };

            arguments.MachineIds.AddRange(machines.Select(m => m.Id));

            return arguments;
        }

        /// <summary>
        /// Overload taking a raw policy id. A null or blank id makes RestrictedTo skip the
        /// "Policies" branch.
        /// </summary>
        internal static HealthCheckTaskArguments ForMachinePolicy(string machinePolicyId)
        {
            return new HealthCheckTaskArguments
            {
                HealthCheckApplicability = HealthCheckApplicability.MachinePolicy,
                MachinePolicyId = machinePolicyId
            };
        }

        public static HealthCheckTaskArguments ForMachinePolicy(MachinePolicy machinePolicy)
        {
            return new HealthCheckTaskArguments
            {
                HealthCheckApplicability = HealthCheckApplicability.MachinePolicy,
                MachinePolicyId = machinePolicy.Id
            };
        }
        
        public static HealthCheckTaskArguments ForCloudTargets()
        {
            return new HealthCheckTaskArguments
            {
                HealthCheckApplicability = HealthCheckApplicability.CloudTargetsInSpace
            };
        }
    }
}
