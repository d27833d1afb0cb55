using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;

namespace CalvaDor.Extensibility.Extensions.WorkItems;

/// <summary>
/// A work item link found in a commit message, with the commit and the VCS root it was found in.
/// </summary>
public class ParsedWorkItem
{
    public ParsedWorkItem(WorkItemLink workItemLink, Commit commit, string? vcsRoot)
    {
        WorkItemLink = workItemLink;
        Commit = commit;
        VcsRoot = vcsRoot;
    }

    public WorkItemLink WorkItemLink { get; }
    public Commit Commit { get; }
    public string? VcsRoot { get; }
}
