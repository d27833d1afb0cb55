/*
 * Scopes deployment processes by using OwnerId as their project scope and calls
 * GainAccessToProjectsViaTenants. ProjectView fills the first slot and ProjectEdit the other
 * three, as in ChannelRestriction.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentProcessRestriction : DocumentRestrictions<DeploymentProcess>
    {
        public DeploymentProcessRestriction()
        {
            AddProjectScopeProperty(m => m.OwnerId);
            GainAccessToProjectsViaTenants();
            AddScopedRestriction(Permission.ProjectView,
                Permission.ProjectEdit,
                Permission.ProjectEdit,
                Permission.ProjectEdit);
        }
    }
}
