/*
 * Strongly typed GUID id for a machine execution parallel slot; the parameterless constructor
 * assigns a fresh random Guid.
 */
using System;
using Octopus.TinyTypes;
using Octopus.TinyTypes.TypeConverters;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids
{
    [TinyTypeConverter(typeof(GuidIdConverter<>))]
    public class MachineExecutionParallelSlotId : GuidTinyType
    {
        public MachineExecutionParallelSlotId(Guid value) : base(value)
        {
        }

        public MachineExecutionParallelSlotId() : base(Guid.NewGuid())
        {
        }
    }
}
