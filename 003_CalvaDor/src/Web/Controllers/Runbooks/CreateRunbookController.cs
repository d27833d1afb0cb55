/*
 * Creates runbooks through two v2 POST actions, one for the database and one under a gitRef path.
 * Each action sends its own command through mediator.Do and answers with a Created result that
 * carries the whole response as its body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class CreateRunbookController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public CreateRunbookController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/runbooks/v2")]
        public async Task<CreatedResult<CreateRunbookInDatabaseResponseV2>> CreateRunbookInDatabase(CreateRunbookInDatabaseCommandV2 command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do<CreateRunbookInDatabaseCommandV2, CreateRunbookInDatabaseResponseV2>(command, cancellationToken);
            // The Location is built from command.SpaceId and result.ProjectId, so space Spaces-1
            // and project Projects-2 give ~/api/Spaces-1/projects/Projects-2/runbooks/v2.
            return this.Created<CreateRunbookInDatabaseResponseV2>($"~/api/{command.SpaceId}/projects/{result.ProjectId}/runbooks/v2", result);
        }

        [HttpPost("projects/{projectId}/{gitRef}/runbooks/v2")]
        public async Task<CreatedResult<CreateRunbookInGitResponseV2>> CreateRunbookInGit(CreateRunbookInGitCommandV2 command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do<CreateRunbookInGitCommandV2, CreateRunbookInGitResponseV2>(command, cancellationToken);
            // This follows the same pattern with command.GitRef placed before runbooks, so ref
            // main yields ~/api/Spaces-1/projects/Projects-2/main/runbooks/v2.
            return this.Created<CreateRunbookInGitResponseV2>($"~/api/{command.SpaceId}/projects/{result.ProjectId}/{command.GitRef}/runbooks/v2", result);
        }
    }
}
