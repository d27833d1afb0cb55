/*
 * Declares an obsolete event that pairs a deployment environment id with a project id for a
 * project deprovisioned in a dynamic environment.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DynamicEnvironments.MessageContracts
{
    [Obsolete("The dynamic environments feature was never released to customers. This event has been left in to ensure that existing events can be handled successfully.")]
    [MessageContract]
    public class ProjectDeprovisionedInDynamicEnvironmentEvent : IEvent
    {
        protected ProjectDeprovisionedInDynamicEnvironmentEvent()
        {
        }

        /// <summary>
        /// Both ids are assigned only here, because the properties have no setters; the protected
        /// constructor leaves both at their defaults.
        /// </summary>
        public ProjectDeprovisionedInDynamicEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
        {
            EnvironmentId = environmentId;
            ProjectId = projectId;
        }

        [Required] public DeploymentEnvironmentId EnvironmentId { get; }

        [Required] public ProjectId ProjectId { get; }
    }
}
