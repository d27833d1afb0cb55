/*
 * Reports the usages of one library variable set on a GET to libraryvariablesets/{id}/usages by
 * sending the bound request through the mediator's Request call.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class GetLibraryVariableSetUsageController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetLibraryVariableSetUsageController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("libraryvariablesets/{id}/usages")]
        public async Task<GetLibraryVariableSetUsageResponse> GetLibraryVariableSetUsage(GetLibraryVariableSetUsageRequest request, CancellationToken cancellationToken)
        {
            // Unlike most sibling controllers, this one returns the whole response object rather
            // than one of its members.
            return await mediator.Request<GetLibraryVariableSetUsageRequest, GetLibraryVariableSetUsageResponse>(request, cancellationToken);
        }
    }
}
