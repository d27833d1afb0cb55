/*
 * Holds a machine cleanup setting, a delete behaviour plus an elapsed time that defaults to one
 * hour; DeepClone copies both values into a new instance.
 */
using System;

namespace Octopus.Core.Model.Policies
{
    public class MachineCleanupPolicy : Octopus.Data.Model.Cloning.IDeepCloneable<MachineCleanupPolicy>
    {
        public MachineCleanupPolicy DeepClone()
        {
            return new MachineCleanupPolicy
            {
                DeleteMachinesBehavior = DeleteMachinesBehavior,
                DeleteMachinesElapsedTimeSpan = DeleteMachinesElapsedTimeSpan
            };
        }

        public DeleteMachinesBehavior DeleteMachinesBehavior { get; set; }

        public TimeSpan DeleteMachinesElapsedTimeSpan { get; set; } = TimeSpan.FromHours(1);
    }
}
