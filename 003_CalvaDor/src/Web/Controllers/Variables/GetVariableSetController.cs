/*
 * Serves GET variables/{id}. The route id is bound into a GetVariableSetRequest, sent through the
 * mediator, and the response's VariableSet is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class GetVariableSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetVariableSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Literal routes such as variables/all, variables/names and variables/preview outrank this
        /// {id} template. Those words are never read as ids.
        /// </summary>
        [HttpGet]
        [Route("variables/{id}")]
        public async Task<VariableSetResource> GetVariableSet(GetVariableSetRequest request, CancellationToken cancellationToken)
        {
            var variableSet = (await mediator.Request<GetVariableSetRequest, GetVariableSetResponse>(request, cancellationToken)).VariableSet;
            return variableSet;
        }
    }
}
