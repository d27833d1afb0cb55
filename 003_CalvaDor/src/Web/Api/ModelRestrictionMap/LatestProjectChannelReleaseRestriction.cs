/*
 * Scopes LatestProjectChannelRelease records by ProjectId, also letting tenant access reach
 * projects, and requires ReleaseView only in the first permission position.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class LatestProjectChannelReleaseRestriction : DocumentRestrictions<LatestProjectChannelRelease>
    {
        public LatestProjectChannelReleaseRestriction()
        {
            AddProjectScopeProperty(m => m.ProjectId);
            GainAccessToProjectsViaTenants();
            AddScopedRestriction(
                Permission.ReleaseView,
                Permission.None,
                Permission.None,
                Permission.None);
        }
    }
}
