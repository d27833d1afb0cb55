/*
 * Exposes a GET endpoint for project summaries. The bound query goes unchanged to the mediator,
 * and the mediator's response is the reply. It derives from the system-scoped BFF base, not the
 * space-scoped bases used by the other controllers here.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetAllProjectSummariesAcrossAllSpacesBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetAllProjectSummariesAcrossAllSpacesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The Ids name is passed through nameof, so renaming that request property keeps the
        /// comma-delimited binder attribute pointing at it.
        /// </summary>
        [HttpGet("projects/summaries")]
        public async Task<GetAllProjectSummariesAcrossAllSpacesBffResponse> GetAllProjectSummariesAcrossAllSpacesBff([StringDelimitedByCommaSupportEnabled(nameof(GetAllProjectSummariesAcrossAllSpacesBffRequest.Ids))] GetAllProjectSummariesAcrossAllSpacesBffRequest request, CancellationToken cancellationToken) => 
             await mediator.Request<GetAllProjectSummariesAcrossAllSpacesBffRequest, GetAllProjectSummariesAcrossAllSpacesBffResponse>(request, cancellationToken);
    }
}
