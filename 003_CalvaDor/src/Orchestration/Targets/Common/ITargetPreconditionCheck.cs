/*
 * Describes a precondition for target commands. It carries a script fragment, messages for failure
 * and for the outcome of resolving it, and a method that tries to resolve a failure and returns a
 * ScriptResult.
 */
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface ITargetPreconditionCheck
    {
        string ScriptFragment { get; }
        string FailedServiceMessage { get; }
        string FailedMessage { get; }

        string ResolutionFailedMessage { get; }
        string ResolutionSuccededMessage { get; }
        ScriptResult ResolvePreconditionFailure();
    }
}
