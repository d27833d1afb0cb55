/*
 * Holds one action's Git resource details for a release plan as read-only values set at
 * construction, and labels where its ref came from.
 */
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Releases.CreateReleases;

public class GitResourceReleasePlanItem(string actionName, string gitResourceName, string defaultBranch, string? gitCredentialId, string gitHubConnectionId, bool isResolvable,  GitUnknownRef gitRef)
{
    public string ActionName { get; } = actionName;
    public string GitResourceName { get; } = gitResourceName;
    public string DefaultBranch { get; } = defaultBranch;
    public string? GitCredentialId { get;  } = gitCredentialId;
    public string GitHubConnectionId { get; } = gitHubConnectionId;
    public bool IsResolvable { get; } = isResolvable;
    public GitUnknownRef GitRef { get; } = gitRef;

    /// <summary>
    /// Only the ref value decides this label: null, empty or whitespace reads as unresolvable, and
    /// IsResolvable is not consulted.
    /// </summary>
    public string GitRefSource => string.IsNullOrWhiteSpace(GitRef.Value) ? "Cannot resolve" : "User specified";
}
