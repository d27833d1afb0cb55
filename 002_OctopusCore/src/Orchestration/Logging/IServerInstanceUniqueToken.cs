/*
 * Supplies a string token unique to the running server process.
 */
namespace Octopus.Core.Orchestration.Logging;

public interface IServerInstanceUniqueToken
{
    string UniqueTokenForRunningProcess { get; }
}
