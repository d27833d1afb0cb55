/*
 * Exposes a system-scoped BFF GET endpoint that returns custom fields from every space, passing
 * the mediator's response through unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    /// <summary>
    /// Carries the same ExtendedTagSetsFeatureToggle attribute as the space-scoped custom field
    /// controllers.
    /// </summary>
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class GetCustomFieldsAcrossAllSpacesBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetCustomFieldsAcrossAllSpacesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Uses the same route text as GetCustomFieldsController but a different base class, and
        /// returns the whole response rather than a paginated collection.
        /// </summary>
        [HttpGet("customfields")]
        public async Task<GetCustomFieldsAcrossAllSpacesBffResponse> GetCustomFieldsAcrossAllSpacesBff(
            GetCustomFieldsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
