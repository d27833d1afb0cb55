/*
 * Declares a named activity that is given a machine endpoint to check and holds a TentacleHealth
 * result.
 */
using Octopus.Core.Model;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Health
{
    public interface ICheckTentacleHealthActivity : IActivity
    {
        string Name { get; set; }
        MachineEndpoint MachineToCheck { get; set; }

        TentacleHealth Result { get; set; }
    }
}
