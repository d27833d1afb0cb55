// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Tentacle.Contracts.Logging;

/// <summary>
/// The task log that the agent client writes its own progress and retry notes to.
/// </summary>
public interface ITentacleClientTaskLog
{
    void Info(string message);
    void Verbose(string message);
    void Verbose(Exception exception);
    void Warn(string message);
    void Warn(Exception exception, string message);
}
