using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.Model
{
    /// <summary>
    /// Groups several known errors so they can be reported as one.
    /// </summary>
    public class AggregateKnownExecutionError : KnownExecutionError
    {
        public IReadOnlyList<KnownExecutionError> Errors { get; }
    }
}
