/*
 * Before a release is stored, loads its channel and vetoes with a bad request that names the
 * channel and its owning project when that project differs from the release's project.
 */
using System;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ReleaseChannelBelongsToProjectRule : PersistenceRule<Release, ReleaseResource>
    {
        public override string Description => "The channel must belong to the same project as the release";

        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(Release release, ReleaseResource resource, ISpecialRuleContext context)
        {
            var channel = Transaction.Load<Channel>(release.ChannelId);
            // Project IDs are compared case-insensitively; for example, "projects-1" and
            // "Projects-1" match.
            if (!string.Equals(channel.ProjectId, release.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                context.VetoResponse = ErrorResponse.BadRequest("The channel " + channel.Name + " specified for this release belongs to the project " + channel.ProjectId + ". It does not belong to the same project as the release.");
            }
        }
    }
}
