/*
 * Declares an obsolete provisioning-started event for a dynamic environment that carries two ids:
 * the deployment environment and a runbook run.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.DynamicEnvironments.MessageContracts;

[Obsolete("The dynamic environments feature was never released to customers. This event has been left in to ensure that existing events can be handled successfully.")]
[MessageContract]
public class DynamicEnvironmentProvisioningStartedEvent : IEvent
{
        protected DynamicEnvironmentProvisioningStartedEvent()
        {
        }

        /// <summary>
        /// This constructor is the only place either id is assigned, because both properties are
        /// get-only; the protected constructor leaves both at their defaults.
        /// </summary>
        public DynamicEnvironmentProvisioningStartedEvent(DeploymentEnvironmentId environmentId, RunbookRunId runbookRunId)
        {
            EnvironmentId = environmentId;
            RunbookRunId = runbookRunId;
        }

        [Required] public DeploymentEnvironmentId EnvironmentId { get; }

        [Required] public RunbookRunId RunbookRunId { get; }
}
