/*
 * Exposes a DELETE endpoint for one custom field, identified by the id route segment, and forwards
 * the bound command to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Features.TagSets;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.CustomFields
{
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class DeleteCustomFieldController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteCustomFieldController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The result of Do is awaited only to finish the work and surface failures. Nothing from
        /// it is returned, so the endpoint sends no body.
        /// </summary>
        [HttpDelete("customfields/{id}")]
        public async Task DeleteCustomField(DeleteCustomFieldCommand command, CancellationToken cancellationToken) => await mediator.Do(command, cancellationToken);
    }
}
