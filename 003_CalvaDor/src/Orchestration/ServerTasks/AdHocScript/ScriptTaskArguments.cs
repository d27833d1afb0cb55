/*
 * Carries the inputs of an ad hoc script task. The script body and syntax are fixed at
 * construction, the Tentacle timeout starts at 20 minutes and can be changed, and the id and role
 * collections start empty for callers to fill. CreateMachineCriteria turns the environment,
 * machine and role collections into deployment target criteria.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Variables;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Extensibility.Actions;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    public class ScriptTaskArguments
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(20);

        public ScriptTaskArguments(string scriptBody, ScriptSyntax syntax)
        {
            ScriptBody = scriptBody;
            Syntax = syntax;
            TentacleTimeout = DefaultTimeout;
        }

        public string ScriptBody { get; }
        public ReferenceCollection TenantIds { get; } = new ReferenceCollection();
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();
        public ReferenceCollection TargetRoles { get; } = new ReferenceCollection();
        public ReferenceCollection WorkerIds { get; } = new ReferenceCollection();
        public ReferenceCollection WorkerPoolIds { get; } = new ReferenceCollection();
        public ScriptSyntax Syntax { get; }
        /// <summary>
        /// Settable so a caller can replace the 20 minute default set in the constructor.
        /// </summary>
        public TimeSpan TentacleTimeout { get; set; }
        public PropertiesDictionary Properties { get; set; }
        public string ActionTemplateId { get; set; }
        
        /// <summary>
        /// Each empty collection adds no limit, so with all three empty every target matches; with
        /// MachineIds filled, targets not listed count as excluded. The tenant, worker and worker
        /// pool collections play no part in these criteria.
        /// </summary>
        public DeploymentTargetCriteria CreateMachineCriteria() => new DeploymentTargetCriteria()
            .LimitByEnvironmentsUnlessEmpty(EnvironmentIds)
            .LimitByIncludedDeploymentTargetsUnlessEmpty(MachineIds, ExistingItemsOptions.TreatNonMatchingAsExcluded)
            .LimitByRolesUnlessEmpty(TargetRoles);
        
    }
}
