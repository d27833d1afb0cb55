/*
 * Requires ConfigureServer in the last three slots for community action templates. The first slot,
 * where other maps pass a view permission, gets None, and no scope properties are added.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CommunityActionTemplateRestrictions : DocumentRestrictions<CommunityActionTemplate>
    {
        public CommunityActionTemplateRestrictions()
        {
            AddScopedRestriction(None,
                Permission.ConfigureServer,
                Permission.ConfigureServer,
                Permission.ConfigureServer);
        }
    }
}
