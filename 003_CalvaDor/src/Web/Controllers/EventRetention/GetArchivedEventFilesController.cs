/*
 * Lists archived event files through two GET endpoints that send the same request to the mediator.
 * The unversioned one returns just the collection of files, and the /v1 one returns the full
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EventRetention.MessageContracts;
using Octopus.Core.Resources.EventRetention;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.EventRetention
{
    public class GetArchivedEventFilesController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetArchivedEventFilesController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /*
         Flaw: endpoint returns a JSON collection resource rather than paginated
         */
        [HttpGet("events/archives")]
        public async Task<ResourceCollection<ArchivedEventFileResource>> GetArchivedEventFiles_Legacy(GetArchivedEventFilesRequest request, CancellationToken cancellationToken)
        {
            // Only the ArchivedFiles collection from the response is returned, and anything else
            // the response carries is not sent on this route.
            var result = await mediator.Request(request, cancellationToken);
            return result.ArchivedFiles;
        }

        [HttpGet("events/archives/v1")]
        public async Task<GetArchivedEventFilesResponse> GetArchivedEventFiles(GetArchivedEventFilesRequest request, CancellationToken cancellationToken)
        {
            // Returns the response as the handler built it.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
