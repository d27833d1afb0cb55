/*
 * Deletes several build information records in one DELETE call by sending the bound command to the
 * mediator. The action returns no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.BuildInformation
{
    public class BulkDeleteBuildInformationController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public BulkDeleteBuildInformationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("build-information/bulk")]
        public async Task BulkDeleteBuildInformation([StringDelimitedByCommaSupportEnabled("Ids")] BulkDeleteBuildInformationCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }
    }
}
