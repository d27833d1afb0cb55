/*
 * Deletes one build information record by the id in the route, handing the bound command to the
 * mediator and returning no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.BuildInformation
{
    public class DeleteBuildInformationController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public DeleteBuildInformationController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        /// <summary>
        /// A DELETE to build-information/bulk goes to the bulk action, because a literal segment
        /// outranks the {id} parameter in routing.
        /// </summary>
        [HttpDelete("build-information/{id}")]
        public async Task DeleteBuildInformation(DeleteBuildInformationCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }
    }
}
