/*
 * After a project is stored, inserts a default channel for it in the current space, unless the
 * project already has a channel. Both the existence check and the insert run with all permissions,
 * so the caller's channel rights do not change the outcome.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Api.Rules
{
    public class DefaultChannelWillBeCreatedRule : PersistenceRule<Project, ProjectResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public ISpacePartition SpacePartition { get; set; }
        public override string Description => "This resource will have a default channel associated to it.";

        protected override void AfterStore(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            // Any count above zero means the project already has a channel, so nothing is
            // inserted.
            if (Transaction.AsUserWithAllPermissions().Query<Channel>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", model.Id).Count() > 0) return;

            var defaultChannel = Channel.DefaultChannel(SpacePartition.GetSpaceId<Channel>(), model.Id);
            Transaction.AsUserWithAllPermissions().Insert(defaultChannel);
        }
    }
}
