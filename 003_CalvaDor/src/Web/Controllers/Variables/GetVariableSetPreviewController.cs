/*
 * Serves GET variables/preview by sending the bound request through the mediator. The Preview
 * variable set from the response is returned.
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
    public class GetVariableSetPreviewController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetVariableSetPreviewController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "preview" segment wins over variables/{id} in routing, so this request never
        /// reaches GetVariableSetController.
        /// </summary>
        [HttpGet]
        [Route("variables/preview")]
        public async Task<VariableSetResource> GetVariableSetPreview(GetVariableSetPreviewRequest request, CancellationToken cancellationToken)
        {
            var preview = (await mediator.Request<GetVariableSetPreviewRequest, GetVariableSetPreviewResponse>(request, cancellationToken)).Preview;
            return preview;
        }
    }
}
