/*
 * Creates the ITarget used to operate on a given machine.
 */
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.Targets
{
    public interface ITargetFactory
    {
        ITarget CreateTarget(Machine machine);
    }
}
