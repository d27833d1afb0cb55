/*
 * Exposes a POST endpoint that creates a custom field by sending the bound command to the
 * mediator.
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
    /// <summary>
    /// Carries the ExtendedTagSetsFeatureToggle attribute, as does every custom field controller in
    /// this folder.
    /// </summary>
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class CreateCustomFieldController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateCustomFieldController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unwraps the mediator result and returns only its Resource, so the client gets the
        /// created custom field rather than the whole response object.
        /// </summary>
        [HttpPost("customfields")]
        public async Task<CustomFieldResource> CreateCustomField(CreateCustomFieldCommand command, CancellationToken cancellationToken) => (await mediator.Do(command, cancellationToken)).Resource;
    }
}
