/*
 * Returns variable sets through the mediator, sending the bound request as a query. Only the
 * VariableSets array from the response goes back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class GetAllVariablesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetAllVariablesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet]
        [Route("variables/all")]
        public async Task<VariableSetResource[]> GetAllVariables([StringDelimitedByCommaSupportEnabled(nameof(GetAllVariablesRequest.Ids))] GetAllVariablesRequest request, CancellationToken cancellationToken)
        {
            // The literal "all" segment outranks the {id} template in GetVariableSetController, so
            // this path is not read as a set id.
            var variables = (await mediator.Request<GetAllVariablesRequest, GetAllVariablesResponse>(request, cancellationToken)).VariableSets;
            return variables;
        }
    }
}
