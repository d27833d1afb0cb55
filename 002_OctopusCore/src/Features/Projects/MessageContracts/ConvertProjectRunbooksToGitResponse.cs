/*
 * Result of the runbook conversion, splitting the runbook summaries into a draft array and a
 * published array, both required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class ConvertProjectRunbooksToGitResponse
{
    protected ConvertProjectRunbooksToGitResponse()
    {
    }

    public ConvertProjectRunbooksToGitResponse(RunbookSummary[] draftRunbooks, RunbookSummary[] publishedRunbooks)
    {
        DraftRunbooks = draftRunbooks;
        PublishedRunbooks = publishedRunbooks;
    }

    [Required]
    public RunbookSummary[] DraftRunbooks { get; set; } = null!;
    
    [Required]
    public RunbookSummary[] PublishedRunbooks { get; set; } = null!;

    /// <summary>
    /// Not taken by the constructor, so it stays null unless assigned afterwards; readers must
    /// allow for a response without a server task.
    /// </summary>
    [Optional]
    public ServerTaskId? ServerTaskId { get; set; }
}
