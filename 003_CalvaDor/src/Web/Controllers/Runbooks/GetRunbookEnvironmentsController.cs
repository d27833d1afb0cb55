/*
 * Lists the environments for a runbook. One action reads the runbook from the database and the
 * other reads it from a git reference. Each sends its own request type through the mediator and
 * returns only the Environments collection from the response, exposed to callers as a read-only
 * collection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookEnvironmentsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookEnvironmentsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The second template omits the project segment, so the same action is reached with or
        /// without a projectId route value.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{id}/environments"), HttpGet("runbooks/{id}/environments")]
        public async Task<IReadOnlyCollection<EnvironmentResource>> GetRunbookEnvironmentsInDatabase(GetRunbookEnvironmentsInDatabaseRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookEnvironmentsInDatabaseRequest, GetRunbookEnvironmentsInDatabaseResponse>(request, cancellationToken)).Environments;
        }

        /// <summary>
        /// This has the same path shape as the database route plus a {gitRef} segment after the
        /// project id. It has no space-less form because the git reference needs a project.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks/{id}/environments")]
        public async Task<IReadOnlyCollection<EnvironmentResource>> GetRunbookEnvironmentsInGit(GetRunbookEnvironmentsInGitRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookEnvironmentsInGitRequest, GetRunbookEnvironmentsInGitResponse>(request, cancellationToken)).Environments;
        }
    }
}
