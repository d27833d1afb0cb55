/*
 * Exception for a failed activity, optionally wrapping a cause; ActionHandlerFailedException
 * derives from it.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Tasks;

public class ActivityFailedException : Exception
{
    public ActivityFailedException(string message) : base(message) { }
    
    public ActivityFailedException(string message, Exception innerException) : base(message, innerException) { }
}
