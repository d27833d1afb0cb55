/*
 * Command to refresh a runbook snapshot's variables within a space, with an optional project.
 * Unlike the other contracts here, Id is a plain string, and all values are set through
 * initializers.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class RefreshRunbookSnapshotVariablesCommand : ICommand<RefreshRunbookSnapshotVariablesCommand, RefreshRunbookSnapshotVariablesResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public ProjectId? ProjectId { get; set; }

        [Required]
        public string Id { get; set; }
    }
}
