/*
 * Returns server document counts on GET serverstatus/counts by forwarding the bound request to the
 * mediator and taking ServerDocumentCounts from the reply.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerDocumentCountsController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerDocumentCountsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/counts")]
        public async Task<ServerDocumentCounts?> GetServerDocumentCounts(GetServerDocumentCountsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerDocumentCountsRequest, GetServerDocumentCountsResponse>(request, cancellationToken);
            // The counts object is nullable and returned as it comes. No status code is changed
            // here when it is missing.
            return response.ServerDocumentCounts;
        }
    }
}
