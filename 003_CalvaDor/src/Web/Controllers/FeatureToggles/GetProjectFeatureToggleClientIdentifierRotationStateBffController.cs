/*
 * Reports a project's client identifier rotation state through a SpaceScopedBffController: the
 * bound request goes through the mediator, and its response type is returned as is. Unlike the
 * API-scoped toggle controllers, this class carries no FeatureToggle attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.FeatureToggles;

namespace CalvaDor.Web.Controllers.FeatureToggles
{
    public class
        GetProjectFeatureToggleClientIdentifierRotationStateBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetProjectFeatureToggleClientIdentifierRotationStateBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("projects/{projectId}/featuretoggles/clientidentifier/rotation-state")]
        public async Task<GetProjectFeatureToggleClientIdentifierRotationStateBffResponse> GetProjectFeatureToggleClientIdentifierRotationStateBff(
            GetProjectFeatureToggleClientIdentifierRotationStateBffRequest request,
            CancellationToken cancellationToken)
        {
            // The mediator's response is the endpoint's result as is; no property is unwrapped,
            // unlike in the event and feed controllers.
            var resource = await mediator.Request<GetProjectFeatureToggleClientIdentifierRotationStateBffRequest, GetProjectFeatureToggleClientIdentifierRotationStateBffResponse>(request, cancellationToken);
            return resource;
        }

     
    }
}
