/*
 * Builds a runbook snapshot template for a runbook, either from the database or from a Git ref.
 * Each action sends its own request type to the mediator and returns only the SnapshotTemplate
 * from the reply, so both produce a RunbookSnapshotTemplateResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GenerateRunbookSnapshotTemplateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GenerateRunbookSnapshotTemplateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Here the runbook is identified by {runbookId} rather than {id}, and the project prefix
        /// is optional.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{runbookId}/runbookSnapshotTemplate")]
        [HttpGet("runbooks/{runbookId}/runbookSnapshotTemplate")]
        public async Task<RunbookSnapshotTemplateResource> GenerateRunbookSnapshotTemplateInDatabase(GenerateRunbookSnapshotTemplateInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GenerateRunbookSnapshotTemplateInDatabaseRequest, GenerateRunbookSnapshotTemplateInDatabaseResponse>(request, cancellationToken);
            return response.SnapshotTemplate;
        }

        /// <summary>
        /// The {gitref} segment sits between projectId and runbooks, giving six segments against
        /// five for the prefixed database route, so any path matches only one of them.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitref}/runbooks/{runbookId}/runbookSnapshotTemplate")]
        public async Task<RunbookSnapshotTemplateResource> GenerateRunbookSnapshotTemplateInGit(GenerateRunbookSnapshotTemplateInGitRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GenerateRunbookSnapshotTemplateInGitRequest, GenerateRunbookSnapshotTemplateInGitResponse>(request, cancellationToken);
            return response.SnapshotTemplate;
        }
    }
}
