/*
 * Creates or clones a runbook stored in the database through mediator.Do and answers with a
 * Created result whose body is the RunbookResource from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class CreateOrCloneRunbookController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateOrCloneRunbookController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("runbooks")]
        [HttpPost("projects/{projectId}/runbooks")]
        public async Task<CreatedResult<RunbookResource>> CreateOrCloneRunbookInDatabase(CreateOrCloneRunbookInDatabaseCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do<CreateOrCloneRunbookInDatabaseCommand, CreateOrCloneRunbookInDatabaseResponse>(command, cancellationToken);
            // The Location header is taken from the resource's Self link, and Url.Content expands
            // a leading ~ to the application base path while leaving other values unchanged.
            return this.Created<RunbookResource>(Url.Content(result.Resource.Links["Self"].ToString()), result.Resource);
        }
    }
}
