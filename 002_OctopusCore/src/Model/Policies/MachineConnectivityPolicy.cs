/*
 * Holds a single machine connectivity behaviour; DeepClone returns a new instance with the same
 * value, so setting it on the copy leaves the original unchanged.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Policies
{
    public class MachineConnectivityPolicy : IDeepCloneable<MachineConnectivityPolicy>
    {
        public MachineConnectivityPolicy DeepClone()
        {
            return new MachineConnectivityPolicy
            {
                MachineConnectivityBehavior = MachineConnectivityBehavior
            };
        }

        public MachineConnectivityBehavior MachineConnectivityBehavior { get; set; }
    }
}
