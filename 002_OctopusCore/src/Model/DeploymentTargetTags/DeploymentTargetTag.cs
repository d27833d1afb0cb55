/*
 * Holds a deployment target tag within a space, together with the machines linked to it, and uses
 * the tag value itself as the document id and name. Linking adds an entry only when no entry with
 * the same MachineId is present, and unlinking removes every entry with that MachineId. Changes
 * made through these two methods therefore never leave two entries for one machine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.DeploymentTargetTags
{
    [DetailsNotAudited]
    [Table("DeploymentTargetTag")]
    public class DeploymentTargetTag : IDocument<DeploymentTargetTagId>, IMayHaveSpace
    {
        private List<DeploymentTargetTagMachine> deploymentTargets;

        public DeploymentTargetTag(DeploymentTargetTagId tag, SpaceId spaceId)
        {
            deploymentTargets = new List<DeploymentTargetTagMachine>();
            Tag = tag;
            SpaceId = spaceId;
        }

        [Obsolete("These properties are currently required by IDocument interface, but should be removed once the base class is not necessary anymore.")]
        public string Name => Tag.Value;

        public DeploymentTargetTagId Tag { get; private set; }
        public SpaceId SpaceId { get; private set; }
        /// <summary>
        /// The private setter copies the incoming collection into a new list, so the tag owns a
        /// mutable list that the link methods can change. The getter hands out that same list,
        /// typed as read-only.
        /// </summary>
        public IReadOnlyCollection<DeploymentTargetTagMachine> DeploymentTargets { get => deploymentTargets; private set => deploymentTargets = value.ToList(); }
        [Obsolete("These properties are currently required by IDocument interface, but should be removed once the base class is not necessary anymore.")]
        public DeploymentTargetTagId Id => Tag;

        public void LinkDeploymentTarget(DeploymentTargetTagMachine deploymentTargetTagMachine)
        {
            // Matching is by MachineId alone, so a second entry for an already linked machine is
            // ignored whatever else that entry holds.
            if (deploymentTargets.Any(x => x.MachineId == deploymentTargetTagMachine.MachineId))
                return;

            deploymentTargets.Add(deploymentTargetTagMachine);
        }

        public void UnlinkDeploymentTarget(DeploymentTargetTagMachine deploymentTargetTagMachine)
        {
            // Removes all entries with a matching MachineId, and does nothing when none match.
            deploymentTargets.RemoveAll(x => x.MachineId == deploymentTargetTagMachine.MachineId);
        }
    }
}
