/*
 * Answers a request for which runbooks of a project would be converted to Git. It loads the
 * project from the read-only store and asks IRunbookToConvertToGitService for its published and
 * draft runbooks. It then returns each group as a separate array of id-and-name summaries. The
 * store is read before the service is called, because the service needs the loaded project.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Runbooks
{
    public class ConvertRunbookToGitSummaryRequestHandler : IHandleRequest<ConvertRunbookToGitSummaryRequest, ConvertRunbookToGitSummaryResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IRunbookToConvertToGitService runbookToConvertToGitService;

        public ConvertRunbookToGitSummaryRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore, IRunbookToConvertToGitService runbookToConvertToGitService)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.runbookToConvertToGitService = runbookToConvertToGitService;
        }

        public async Task<ConvertRunbookToGitSummaryResponse> Handle(ConvertRunbookToGitSummaryRequest request, CancellationToken cancellationToken)
        {
            // Looks up the project by the raw value of ProjectId.
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            var runbookToConvert = await runbookToConvertToGitService.GetRunbooksToConvert(project, cancellationToken);

            // Each published runbook becomes a summary holding its legacy string id and name, and
            // ToArray fixes the result before it is returned.
            var publishedRunbookSummaries = runbookToConvert.PublishedRunbooks
                .Select(x => new RunbookSummary(x.Id.ToLegacyStringId(), x.Name))
                .ToArray();

            // Draft runbooks are mapped the same way, kept apart from the published ones.
            var draftRunbookSummaries = runbookToConvert.DraftRunbooks
                .Select(x => new RunbookSummary(x.Id.ToLegacyStringId(), x.Name))
                .ToArray();

            // Both arrays go back in one response, published first and then draft, matching the
            // constructor's parameter order.
            return new ConvertRunbookToGitSummaryResponse(publishedRunbookSummaries, draftRunbookSummaries);
        }
    }
}
