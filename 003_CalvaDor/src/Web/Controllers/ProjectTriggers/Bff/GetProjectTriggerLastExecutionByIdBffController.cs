/*
 * Serves the last execution of one project trigger on the space-scoped BFF surface, unwrapping it
 * from the mediator's response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.ProjectTriggers.Bff
{
    public class GetProjectTriggerLastExecutionByIdBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetProjectTriggerLastExecutionByIdBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projecttriggerslastexecution/{id}")]
        public async Task<ProjectTriggerExecutionResource> GetProjectTriggerLastExecutionByIdBff(GetProjectTriggerLastExecutionByIdBffRequest request, CancellationToken cancellationToken)
        {
            // The id route value arrives inside the bound request, and only LastExecution is sent
            // back, so other fields of the handler's response never reach the client.
            var result = await mediator.Request(request, cancellationToken);
            return result.LastExecution;
        }
    }
}
