/*
 * Maps ActionTemplate documents to columns for name, version, community template id, action type
 * and space id. The action type length is capped, and template names must be unique within a
 * space.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.Support.Projects;

namespace Octopus.Core.Model.Projects
{
    public class ActionTemplateMap : DocumentMap<ActionTemplate>
    {
        public ActionTemplateMap()
        {
            Column(m => m.Name);
            Column(m => m.Version);
            Column(m => m.CommunityActionTemplateId);
            Column(m => m.ActionType).WithMaxLength(DocumentFieldKeys.MaxActionTypeLength);
            Column(m => m.SpaceId);

            Unique("ActionTemplateUniqueNamePerSpace", new[] { "Name", "SpaceId"}, "An action template with this name already exists. Please choose a different name.");
        }
    }
}
