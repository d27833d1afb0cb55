/*
 * Message contract announcing that a deployment process changed, carrying the process object and
 * its previous steps. The error flag on Obsolete makes any code that references this type fail to
 * compile; DeploymentProcessChangedEventV3 replaces it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessChangedEventV3", true)]
    public class DeploymentProcessChangedEvent : IEvent
    {
        public DeploymentProcessChangedEvent(IProcess process, List<DeploymentStep> oldSteps)
        {
            Process = process;
            OldSteps = oldSteps;
        }

        [Required]
        public IProcess Process { get; }

        [Required]
        public List<DeploymentStep> OldSteps { get; }
    }
}
