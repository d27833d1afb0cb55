/*
 * Exposes a PUT endpoint that reorders a space's custom fields. The request body is a list of
 * custom field ids in the wanted order. The action builds a SortCustomFieldsCommand from the
 * current space id and that list, then sends it to the mediator and returns no body.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Spaces;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.CustomFields
{
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class SortCustomFieldsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        /// <summary>
        /// The space partition is Lazy, so it is only resolved when Value is first read, inside
        /// SortCustomFields.
        /// </summary>
        readonly Lazy<ISpacePartition> spacePartition;

        public SortCustomFieldsController(IMediator mediator, Lazy<ISpacePartition> spacePartition)
        {
            this.mediator = mediator;
            this.spacePartition = spacePartition;
        }

        /// <summary>
        /// The literal "sortorder" outranks {id} in ModifyCustomFieldController's PUT route, so
        /// this path is not taken as a custom field id.
        /// </summary>
        [HttpPut("customfields/sortorder")]
        [SwaggerOperation(OperationId = "SortCustomFields", Description = "Takes an array of custom field IDs as the request body, uses the order of items in the array to sort the custom fields on the server. The ID of every custom field must be specified.")]
        public async Task SortCustomFields([FromBody] IReadOnlyList<CustomFieldId> ids, CancellationToken cancellationToken)
        {
            // The space id comes from the partition, not the request body, so the command targets
            // the space the request runs in. The ids keep the client's order: [C, A, B] puts C
            // first, then A, then B.
            var command = new SortCustomFieldsCommand(spacePartition.Value.GetSpaceId(), ids);
            await mediator.Do(command, cancellationToken);
        }
    }
}
