/*
 * Holds the data for one Git resource line in a Git runbook run plan. Every value is set once in
 * the constructor and exposed through read-only properties. GitRefSource is the only derived
 * value.
 */
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.CreateGitRunbooks
{
    public class GitResourceGitRunbookRunPlanItem
    {
        public GitResourceGitRunbookRunPlanItem(string actionName, string gitResourceName, string defaultBranch, string gitCredentialId, string gitHubConnectionId, bool isResolvable, GitUnknownRef gitRef)
        {
            ActionName = actionName;
            GitResourceName = gitResourceName;
            DefaultBranch = defaultBranch;
            GitCredentialId = gitCredentialId;
            GitHubConnectionId = gitHubConnectionId;
            IsResolvable = isResolvable;
            GitRef = gitRef;
        }

        public string ActionName { get; }
        public string GitResourceName { get; }
        public string DefaultBranch { get; }
        public string GitCredentialId { get; }
        public string GitHubConnectionId { get; }
        public bool IsResolvable { get; }
        public GitUnknownRef GitRef { get; }
        
        /// <summary>
        /// GitRef must not be null, because its Value is read directly. A ref such as "main" gives
        /// "User specified", while a null, empty or whitespace value gives "Cannot resolve".
        /// IsResolvable is stored separately and is not consulted here.
        /// </summary>
        public string GitRefSource => !string.IsNullOrWhiteSpace(GitRef.Value) ? "User specified" : "Cannot resolve";
    }
}
