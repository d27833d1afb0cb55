using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    /// <summary>
    /// A backend-for-frontend endpoint that lists branches for Git settings sent in the request
    /// body.
    /// </summary>
    public class GetBranchesBySettingsController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public GetBranchesBySettingsController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        // This is a POST for a GET style semantic because the body is too big to fit on a GET
        [HttpPost("projects/{projectId}/git/branches-by-settings")]
        [AllowGuest]
        public async Task<GetBranchesBySettingsResponse> GetBranchesBySettings(GetBranchesBySettingsRequest request, CancellationToken cancellationToken)
        {
            // The response is passed through unchanged.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
