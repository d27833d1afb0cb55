/*
 * Guid-backed tiny type identifying a planned execution; the parameterless constructor takes its
 * value from SequentialGuidValueGenerator.Single() instead.
 */
using System;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids
{
    public class PlannedExecutionId : GuidTinyType
    {
        public PlannedExecutionId(Guid value) : base(value)
        {
        }

        public PlannedExecutionId() : this(SequentialGuidValueGenerator.Single())
        {
        }
    }
}
