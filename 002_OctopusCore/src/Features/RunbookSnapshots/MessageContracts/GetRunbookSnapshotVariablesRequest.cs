/*
 * Asks for the variables of a runbook snapshot within a space and project. No constructor is
 * declared, so the compiler's public parameterless one is used and callers set all three required
 * properties through initializers.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotVariablesRequest : IRequest<GetRunbookSnapshotVariablesRequest, GetRunbookSnapshotVariablesResponse>, IRequestMessageContract, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public RunbookSnapshotId Id { get; set; }
    }
}
