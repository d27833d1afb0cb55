/*
 * Carries the data needed to create a runbook snapshot and is paired through ICommand with
 * CreateRunbookSnapshotResponse as its reply. The public constructor sets the required space,
 * project, runbook and name. Notes, publish and the selected packages and Git resources are
 * optional and are filled in through setters.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class CreateRunbookSnapshotCommand : ICommand<CreateRunbookSnapshotCommand, CreateRunbookSnapshotResponse>
    {
        /// <summary>
        /// Parameterless constructor, so an instance can be made without arguments and populated
        /// through the property setters.
        /// </summary>
        protected CreateRunbookSnapshotCommand()
        {
        }

        public CreateRunbookSnapshotCommand(SpaceId spaceId,
            ProjectId projectId,
            RunbookId runbookId,
            string name)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            RunbookId = runbookId;
            Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required(ErrorMessage = "No project ID was specified.")]
        public ProjectId ProjectId { get; set; } = null!;

        [Required(ErrorMessage = "No runbook ID was specified.")]
        public RunbookId RunbookId { get; set; } = null!;

        [Required]
        public string Name { get; set; } = null!;

        [Optional]
        public string? Notes { get; set; }

        [Optional]
        public string? Publish { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so a caller that sends no selections still
        /// gives handlers an empty collection to iterate.
        /// </summary>
        [Optional]
        public List<SelectedPackage> SelectedPackages { get; set; } = new();

        [Optional]
        public List<SelectedGitResource> SelectedGitResources { get; set; } = new();
    }
}
