/*
 * Superseded contract for a deleted deployment step, carrying the process and the full deleted
 * action. It is internal by default, and the Obsolete error flag makes references fail to compile,
 * pointing to DeploymentProcessStepDeletedEventV3.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessStepDeletedEventV3", true)]
    class DeploymentProcessStepDeletedEvent : IEvent
    {
        public DeploymentProcessStepDeletedEvent(IProcess process, DeploymentAction deletedAction)
        {
            Process = process;
            DeletedAction = deletedAction;
        }

        [Required]
        public IProcess Process { get; }

        [Required]
        public DeploymentAction DeletedAction { get; }
    }
}
