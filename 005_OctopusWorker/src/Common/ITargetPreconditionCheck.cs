/*
 * A check that runs on a target as a script fragment, carries a message for each outcome, and can
 * try to resolve its own failure, returning that attempt's script result.
 */
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Common
{
    public interface ITargetPreconditionCheck
    {
        string ScriptFragment { get; }
        string FailedServiceMessage { get; }
        string FailedMessage { get; }
        string SucceededMessage { get; }
        string ResolutionFailedMessage { get; }
        string ResolutionSuccededMessage { get; }

        ScriptResult ResolvePreconditionFailure();
    }
}
