/*
 * Applies transient error detection to action dispatching by wrapping a
 * GuidanceForActionDispatcherExecution that uses dispatcher props. The private constructor that
 * takes only an id leaves the inner execution unset, while the public constructor supplies it.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class TransientErrorDetectionForActionDispatcherExecution : TransientErrorDetectionExecution<DispatcherExecutionProps, GuidanceForActionDispatcherExecution>
    {
        // Called from deserializer (Octopussy) - DO NOT REMOVE!
        private TransientErrorDetectionForActionDispatcherExecution(TransientErrorDetectionExecutionId id) : base(id)
        {
        }

        public TransientErrorDetectionForActionDispatcherExecution(
            TransientErrorDetectionExecutionId id,
            GuidanceForActionDispatcherExecution innerExecution)
            : base(id, innerExecution)
        {
        }
    }
}
