/*
 * Declares a synchronous mapper that turns one Interruption into an InterruptionResource.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Mapping.Mappings.InterruptionMappings
{
    public interface ICreateInterruptionResourceFromInterruption
    {
        InterruptionResource Create(Interruption source);
    }
}
