/*
 * Declares an obsolete deprovisioning event for a dynamic environment, carrying only its
 * deployment environment id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DynamicEnvironments.MessageContracts;

[Obsolete("The dynamic environments feature was never released to customers. This event has been left in to ensure that existing events can be handled successfully.")]
[MessageContract]
public class DynamicEnvironmentDeprovisioningEvent : IEvent
{
        /// <summary>
        /// Being protected, the parameterless constructor keeps outside code from creating the
        /// event without an id.
        /// </summary>
        protected DynamicEnvironmentDeprovisioningEvent()
        {
        }

        public DynamicEnvironmentDeprovisioningEvent(DeploymentEnvironmentId environmentId) => EnvironmentId = environmentId;
        [Required] public DeploymentEnvironmentId EnvironmentId { get; }
}
