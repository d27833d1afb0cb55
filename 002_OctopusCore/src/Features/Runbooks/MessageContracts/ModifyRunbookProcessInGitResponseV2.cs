/*
 * Carries the RunbookProcessV2Resource produced by the V2 Git process command. Its only
 * constructor requires that resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookProcessInGitResponseV2
    {
        public ModifyRunbookProcessInGitResponseV2(RunbookProcessV2Resource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookProcessV2Resource Resource { get; set; }
    }
}
