/*
 * Maps ActionTemplateVersion documents, which pair a template name and version with the id of the
 * latest action template. The action type uses the same length cap as ActionTemplateMap.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.Support.Projects;

namespace Octopus.Core.Model.Projects
{
    public class ActionTemplateVersionMap : DocumentMap<ActionTemplateVersion>
    {
        public ActionTemplateVersionMap()
        {
            Column(m => m.Name);
            Column(m => m.Version);
            Column(m => m.LatestActionTemplateId);
            Column(m => m.ActionType).WithMaxLength(DocumentFieldKeys.MaxActionTypeLength);
            Column(m => m.SpaceId);

            // Uniqueness covers name, version and space together, so a name can appear once for
            // each version in each space.
            Unique("ActionTemplateVersionUniqueNameVersionPerSpace", new[] { "Name", "Version", "SpaceId"}, "An action template version with this name and version already exists. To fix this problem you need to rename your template.");
        }
    }
}
