/*
 * Exposes a PUT endpoint that updates one custom field, identified by the id route segment, and
 * returns the updated resource from the mediator's result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Features.TagSets;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace CalvaDor.Web.Controllers.CustomFields
{
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class ModifyCustomFieldController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyCustomFieldController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The response body is the Resource of the result, not the command that was sent, so the
        /// client sees the field as the handler returned it.
        /// </summary>
        [HttpPut("customfields/{id}")]
        public async Task<CustomFieldResource> ModifyCustomField(ModifyCustomFieldCommand command, CancellationToken cancellationToken) => (await mediator.Do(command, cancellationToken)).Resource;
    }
}
