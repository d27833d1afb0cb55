/*
 * Carries the inputs of an ad hoc script server task. The script body and syntax are fixed at
 * construction. The rest is settable or fillable: a Tentacle timeout, optional properties, an
 * action template id, a target type, and the tenant, environment, machine, target role, worker and
 * worker pool sets to run on.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    public class ScriptTaskArguments
    {
        /// <summary>
        /// Every new instance starts at 20 minutes, and callers may overwrite TentacleTimeout
        /// afterwards.
        /// </summary>
        static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(20);

        public ScriptTaskArguments(string scriptBody, ScriptSyntax syntax)
        {
            ScriptBody = scriptBody;
            Syntax = syntax;
            TentacleTimeout = DefaultTimeout;
        }

        public string ScriptBody { get; }

        public ScriptSyntax Syntax { get; }

        public TimeSpan TentacleTimeout { get; set; }

        public PropertiesDictionary Properties { get; set; }

        /// <summary>
        /// The target collections start empty for each instance and have no setter, so callers add
        /// ids to them rather than replace them.
        /// </summary>
        public ReferenceCollection<TenantId> TenantIds { get; } = new();

        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; } = new();

        public ReferenceCollection MachineIds { get; } = new();

        public ReferenceCollection TargetRoles { get; } = new();

        public ReferenceCollection WorkerIds { get; } = new();

        public ReferenceCollection<WorkerPoolId> WorkerPoolIds { get; } = new();

        public string ActionTemplateId { get; set; }

        public ScriptTaskTarget? TargetType { get; set; }
    }
}
