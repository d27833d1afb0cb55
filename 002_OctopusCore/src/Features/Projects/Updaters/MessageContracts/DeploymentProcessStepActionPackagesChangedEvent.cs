/*
 * Superseded contract for a change to an action's packages, carrying the whole old and new
 * DeploymentAction objects plus the process. It is internal by default, and the Obsolete error
 * flag means code naming it does not compile; DeploymentProcessStepActionPackagesChangedEventV3
 * replaces it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessStepActionPackagesChangedEventV3", true)]
    class DeploymentProcessStepActionPackagesChangedEvent : IEvent
    {
        public DeploymentProcessStepActionPackagesChangedEvent(DeploymentAction oldAction, DeploymentAction newAction, IProcess process)
        {
            OldAction = oldAction;
            NewAction = newAction;
            Process = process;
        }

        [Required]
        public DeploymentAction OldAction { get; }

        [Required]
        public DeploymentAction NewAction { get; }

        [Required]
        public IProcess Process { get; }
    }
}
