/*
 * Exception for a failed action, with the action description as its message and the underlying
 * failure as its inner exception.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Tasks
{
    public class ActionFailedException : Exception
    {
        public ActionFailedException(string actionDescription, Exception innerException)
            : base(actionDescription, innerException)
        {
        }
    }
}
