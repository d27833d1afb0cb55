/*
 * Guid-based identifier for transient error detection executions; the parameterless constructor
 * takes a new value from SequentialGuidValueGenerator.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class TransientErrorDetectionExecutionId : GuidTinyType
    {
        public TransientErrorDetectionExecutionId(Guid value) : base(value)
        {
        }

        public TransientErrorDetectionExecutionId() : this(SequentialGuidValueGenerator.Single())
        {
        }
    }
}
