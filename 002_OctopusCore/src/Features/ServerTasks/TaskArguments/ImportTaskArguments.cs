/*
 * Task arguments for an import: the target space, the import source and the password, held as a
 * SensitiveString.
 */
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.TaskArguments
{
    public class ImportTaskArguments
    {
        public SpaceId SpaceId { get; set; }
        public ProjectImportSource ImportSource { get; set; }
        public SensitiveString Password { get; set; }
    }
}
