/*
 * Command to change a runbook snapshot's name, notes, selected packages and selected git resources
 * within a space. It is answered with ModifyRunbookSnapshotResponse. The constructor sets only the
 * required space, id and name, and every other member stays optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookSnapshotCommand : ICommand<ModifyRunbookSnapshotCommand, ModifyRunbookSnapshotResponse>, ISpaceScoped
    {
        protected ModifyRunbookSnapshotCommand() { }
        public ModifyRunbookSnapshotCommand(SpaceId spaceId, RunbookSnapshotId id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public RunbookSnapshotId Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Notes { get; set; }

        /// <summary>
        /// Starts as an empty list, so a command built without packages holds an empty list rather
        /// than null.
        /// </summary>
        [Optional]
        public List<SelectedPackage> SelectedPackages { get; set; } = new List<SelectedPackage>();

        /// <summary>
        /// Not set by the constructor, so it is null unless assigned.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }
        /// <summary>
        /// Like SelectedPackages, this starts empty rather than null when never assigned.
        /// </summary>
        [Optional] 
        public List<SelectedGitResource> SelectedGitResources { get; set; } = new List<SelectedGitResource>();
    }
}
