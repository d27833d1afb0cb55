/*
 * Lists a project's feature toggles: the bound ListFeatureTogglesRequest goes through the
 * mediator's Request, which yields a PaginatedCollection of FeatureToggleResource that is returned
 * as is. The controller is marked with the FeatureToggle attribute for
 * FeatureTogglesFeatureToggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Model.FeatureToggles;

namespace CalvaDor.Web.Controllers.FeatureToggles
{
    [FeatureToggle(typeof(FeatureTogglesFeatureToggle))]
    public class ListFeatureTogglesController : SpaceScopedApiController
    {
        IMediator mediator;

        public ListFeatureTogglesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Same path as the create POST and modify PUT; the HTTP verb alone selects this action.
        /// </summary>
        [HttpGet("projects/{projectId}/featuretoggles")]
        public async Task<PaginatedCollection<FeatureToggleResource>> ListFeatureToggles(
            ListFeatureTogglesRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<ListFeatureTogglesRequest, PaginatedCollection<FeatureToggleResource>>(request, cancellationToken);
        }
    }
}
