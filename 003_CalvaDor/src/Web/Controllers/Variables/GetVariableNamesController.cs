/*
 * Returns variable names by sending the bound request through the mediator as a query. Only the
 * VariableNames list from the response is returned.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Variables.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class GetVariableNamesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetVariableNamesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet]
        [Route("variables/names")]
        public async Task<List<string>> GetVariableNames([StringDelimitedByCommaSupportEnabled(nameof(GetVariableNamesRequest.ProjectEnvironmentsFilter))] GetVariableNamesRequest request, CancellationToken cancellationToken)
        {
            var variables = (await mediator.Request<GetVariableNamesRequest, GetVariableNamesResponse>(request, cancellationToken)).VariableNames;
            return variables;
        }
    }
}
