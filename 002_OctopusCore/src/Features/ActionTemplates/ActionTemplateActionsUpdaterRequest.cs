/*
 * Holds what an update of template-based actions needs: space, template id and version, default
 * property values, overrides, and the actions to update.
 */
using System.Collections.Generic;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates
{
    public record ActionTemplateActionsUpdaterRequest(
        SpaceId SpaceId,
        ActionTemplateId Id,
        int Version,
        IDictionary<string, PropertyValueResource> DefaultPropertyValues,
        IDictionary<string, PropertyValueResource> Overrides,
        ActionsUpdateProcessResource[] ActionsToUpdate
    );
}
