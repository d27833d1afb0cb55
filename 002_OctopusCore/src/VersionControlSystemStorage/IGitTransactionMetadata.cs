/*
 * Exposes a nullable commit message and a method to set it.
 */
namespace Octopus.Core.VersionControlSystemStorage;

public interface IGitTransactionMetadata
{
    string? CommitMessage { get; }
    void SetCommitMessage(string commitMessage);
}
