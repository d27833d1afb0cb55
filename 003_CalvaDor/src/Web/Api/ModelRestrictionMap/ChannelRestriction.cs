/*
 * Scopes channels through their ProjectId and calls GainAccessToProjectsViaTenants. ProjectView
 * fills the first slot and ProjectEdit fills the other three.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ChannelRestriction : DocumentRestrictions<Channel>
    {
        public ChannelRestriction()
        {
            AddProjectScopeProperty(m => m.ProjectId);
            GainAccessToProjectsViaTenants();
            AddScopedRestriction(Permission.ProjectView,
                Permission.ProjectEdit,
                Permission.ProjectEdit,
                Permission.ProjectEdit);
        }
    }
}
