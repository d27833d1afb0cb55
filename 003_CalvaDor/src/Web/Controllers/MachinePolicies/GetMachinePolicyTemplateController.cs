/*
 * Returns a machine policy template over HTTP GET by sending the bound request to the mediator and
 * returning only the response's MachinePolicyTemplate as a MachinePolicyResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class GetMachinePolicyTemplateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetMachinePolicyTemplateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "template" segment outranks machinepolicies/{id}, so this request is never
        /// read as a lookup of a policy with that id.
        /// </summary>
        [HttpGet("machinepolicies/template")]
        public async Task<MachinePolicyResource> GetMachinePolicyTemplate(GetMachinePolicyTemplateRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetMachinePolicyTemplateRequest, GetMachinePolicyTemplateResponse>(request, cancellationToken);
            return response.MachinePolicyTemplate;
        }
    }
}
