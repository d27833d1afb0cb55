/*
 * Carries the RunbookProcessV2Resource that results from the V2 database process command. It has
 * only one constructor, which requires that resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookProcessInDatabaseResponseV2
    {
        public ModifyRunbookProcessInDatabaseResponseV2(RunbookProcessV2Resource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookProcessV2Resource Resource { get; set; }
    }
}
