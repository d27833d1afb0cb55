/*
 * Deletes a proxy by id by sending the bound command to the mediator, and the action returns no
 * content of its own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Proxies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Proxies
{
    public class DeleteProxyController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteProxyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("proxies/{id}")]
        public async Task DeleteProxy(DeleteProxyCommand command, CancellationToken cancellationToken)
        {
            // The route id reaches the handler inside the command, and the task completes only
            // after the handler has finished or thrown.
            await mediator.Do(command, cancellationToken);
        }
    }
}
