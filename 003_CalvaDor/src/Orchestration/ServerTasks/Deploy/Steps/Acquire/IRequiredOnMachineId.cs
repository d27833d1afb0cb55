/*
 * Exposes the machine id a requirement is tied to, as a string.
 */
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IRequiredOnMachineId
    {
        string RequiredOnMachineId { get; }
    }
}
