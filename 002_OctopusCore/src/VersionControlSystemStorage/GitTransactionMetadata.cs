/*
 * Carries an optional commit message, which stays null until SetCommitMessage is called, and later
 * calls replace it.
 */
namespace Octopus.Core.VersionControlSystemStorage;

public class GitTransactionMetadata : IGitTransactionMetadata
{
    public string? CommitMessage { get; private set; }

    public void SetCommitMessage(string commitMessage)
    {
        CommitMessage = commitMessage;
    }
}
