/*
 * Exception carrying only a message, raised when a manual action is aborted.
 */
using System;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual
{
    public class ManualActionAbortedException: Exception
    {
        public ManualActionAbortedException(string message) : base(message)
        {
        }
    }
}
