/*
 * Defines the auto-deploy event message in two shapes: a retired form that carries whole
 * deployment target objects, and the current V2 form that carries only target id strings. Both are
 * fixed after construction, except that V2's Details can be set once through an initializer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.DomainEvents.MessageContracts.Events
{
    /// <summary>
    /// The true flag makes any reference to this type a build error, which steers code to
    /// AutoDeployEventV2.
    /// </summary>
    [Obsolete("Please use AutoDeployEventV2", true)]
    [MessageContract]
    public class AutoDeployEvent : IEvent
    {
        public AutoDeployEvent(
            AutoDeployEventType type,
            ReleaseId releaseId,
            SpaceId spaceId,
            IReadOnlyList<Model.Machines.DeploymentTargets.DeploymentTarget> deploymentTargets,
            string details)
        {
            EventType = type;
            Details = details;
            ReleaseId = releaseId;
            SpaceId = spaceId;
            DeploymentTargets = deploymentTargets;
        }

        [Required]
        public AutoDeployEventType EventType { get; }

        [Optional]
        public string Details { get;  }

        [Required]
        public ReleaseId ReleaseId { get; }

        [Required]
        public SpaceId SpaceId { get; }

        [Required]
        public IReadOnlyList<Model.Machines.DeploymentTargets.DeploymentTarget> DeploymentTargets { get; }
    }

    [MessageContract]
    public class AutoDeployEventV2 : IEvent
    {
        public AutoDeployEventV2(
            AutoDeployEventType eventType,
            ReleaseId releaseId,
            SpaceId spaceId,
            IReadOnlyList<string> deploymentTargetIds)
        {
            EventType = eventType;
            ReleaseId = releaseId;
            SpaceId = spaceId;
            DeploymentTargetIds = deploymentTargetIds;
        }

        /// <summary>
        /// Leaves every get-only property at its default and Details null. Because it is protected,
        /// it can be reached only from derived types or through reflection.
        /// </summary>
        protected AutoDeployEventV2()
        {
            Details = null;
        }

        [Required]
        public AutoDeployEventType EventType { get; }

        /// <summary>
        /// Marked Optional and settable through init, because the public constructor does not take
        /// it. Callers such as RaiseAutoDeployEvent set it in an object initializer.
        /// </summary>
        [Optional]
        public string Details { get; init; }

        [Required]
        public ReleaseId ReleaseId { get; }

        [Required]
        public SpaceId SpaceId { get; }

        [Required]
        public IReadOnlyList<string> DeploymentTargetIds { get; }
    }
}
