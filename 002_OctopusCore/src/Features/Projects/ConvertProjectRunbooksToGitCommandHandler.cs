/*
 * Converts a project's runbooks to Git storage by delegating to IRunbookToConvertToGitService. It
 * then maps the draft and published runbooks in the result to summaries and attaches the
 * conversion's server task ID when there is one.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Projects;

class ConvertProjectRunbooksToGitCommandHandler : IHandleCommand<ConvertProjectRunbooksToGitCommand, ConvertProjectRunbooksToGitResponse>
{
    private readonly IRunbookToConvertToGitService runbookToConvertGitService;

    public ConvertProjectRunbooksToGitCommandHandler(IRunbookToConvertToGitService runbookToConvertGitService)
    {
        this.runbookToConvertGitService = runbookToConvertGitService;
    }

    public async Task<ConvertProjectRunbooksToGitResponse> Handle(ConvertProjectRunbooksToGitCommand command, CancellationToken cancellationToken)
    {
        // All command inputs go straight to the service, including whether to create the branch,
        // the commit message and the branch.
        var convertResults = await runbookToConvertGitService.ConvertRunbooks(command.SpaceId, command.ProjectId, command.CreateBranch,
            command.CommitMessage, command.Branch, cancellationToken);

        // Each runbook becomes a summary made of its legacy string ID and its name. Drafts and
        // published runbooks are kept in separate arrays.
        var draftRunbooks = convertResults.DraftRunbooks.Select(x => new RunbookSummary(x.Id.ToLegacyStringId(), x.Name)).ToArray();
        var publishedRunbooks = convertResults.PublishedRunbooks.Select(x => new RunbookSummary(x.Id.ToLegacyStringId(), x.Name)).ToArray();

        // A TaskId that is null, empty or whitespace, such as "  ", produces a null ServerTaskId.
        // Any other value is converted with ToServerTaskId.
        return new(draftRunbooks, publishedRunbooks)
        {
            ServerTaskId = string.IsNullOrWhiteSpace(convertResults.TaskId) ? null : convertResults.TaskId.ToServerTaskId(),
        };
    }
}
