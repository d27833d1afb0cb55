/*
 * Superseded rename contract carrying the whole old and new DeploymentAction objects plus the
 * owning ProjectId. Because it is internal and marked Obsolete with the error flag, it cannot be
 * referenced without a compile error; DeploymentProcessStepActionNameChangedEventV3 carries ids
 * instead.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessStepActionNameChangedEventV3", true)]
    class DeploymentStepActionNameChangedEvent : IEvent
    {
        public DeploymentStepActionNameChangedEvent(DeploymentAction oldAction, DeploymentAction newAction, ProjectId projectId)
        {
            OldAction = oldAction;
            NewAction = newAction;
            ProjectId = projectId;
        }

        [Required]
        public DeploymentAction OldAction { get; }

        [Required]
        public DeploymentAction NewAction { get; }

        [Required]
        public ProjectId ProjectId { get; }
    }
}
