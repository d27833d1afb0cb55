/*
 * Deletes an archived event file named in the route. Two endpoints send the same command to the
 * mediator and differ only in what they return.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EventRetention.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.EventRetention
{
    public class DeleteArchivedEventFileController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DeleteArchivedEventFileController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("events/archives/{fileName}")]
        public async Task DeleteArchivedEventFile_Legacy(DeleteArchivedEventFileCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }

        [HttpDelete("events/archives/{fileName}/v1")]
        public async Task<DeleteArchivedEventFileResponse> DeleteArchivedEventFile(DeleteArchivedEventFileCommand command, CancellationToken cancellationToken)
        {
            // The /v1 route returns the handler's response as the body.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
