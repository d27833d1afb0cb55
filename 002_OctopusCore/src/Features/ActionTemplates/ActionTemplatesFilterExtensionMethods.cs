/*
 * Narrows an action template query to templates with or without a CommunityActionTemplateId; a
 * null filter returns the query unchanged, and the added Where stays part of the deferred query.
 */
using System.Linq;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ActionTemplates
{
    public static class ActionTemplatesFilterExtensionMethods
    {
        public static IQueryable<ActionTemplate> FilterByIsCommunityActionTemplate(this IQueryable<ActionTemplate> actionTemplates, bool? isCommunityActionTemplate)
        {
            if (!isCommunityActionTemplate.HasValue)
            {
                return actionTemplates;
            }

            return isCommunityActionTemplate.Value
                ? actionTemplates.Where(t => t.CommunityActionTemplateId != null)
                : actionTemplates.Where(t => t.CommunityActionTemplateId == null);
        }
    }
}
