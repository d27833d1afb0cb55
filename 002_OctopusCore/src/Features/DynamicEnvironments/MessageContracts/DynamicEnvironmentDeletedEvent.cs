/*
 * Declares an obsolete message-contract event for a deleted dynamic environment; unlike the other
 * dynamic environment events here, it carries the full environment resource instead of an id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DynamicEnvironments.MessageContracts;

[Obsolete("The dynamic environments feature was never released to customers. This event has been left in to ensure that existing events can be handled successfully.")]
[MessageContract]
public class DynamicEnvironmentDeletedEvent : IEvent
{
        protected DynamicEnvironmentDeletedEvent()
        {
        }

        public DynamicEnvironmentDeletedEvent(DynamicEnvironmentResource dynamicEnvironment) => DynamicEnvironment = dynamicEnvironment;

        /// <summary>
        /// Get-only yet Required: only the public constructor assigns it, and the protected one
        /// leaves it null.
        /// </summary>
        [Required] public DynamicEnvironmentResource DynamicEnvironment { get; }
}
