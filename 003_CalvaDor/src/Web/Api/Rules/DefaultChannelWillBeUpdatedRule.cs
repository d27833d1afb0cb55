/*
 * Before a channel marked default is stored, clears IsDefault on every other stored channel of the
 * same project and updates each one. This leaves the model as the only default channel of its
 * project.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Nevermore;

namespace CalvaDor.Web.Api.Rules
{
    public class DefaultChannelWillBeUpdatedRule : PersistenceRule<Channel, ChannelResource>
    {
        public override string Description => "";
        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(Channel model, ChannelResource resource, ISpecialRuleContext context)
        {
            if (!model.IsDefault)
                return;
            // The model is excluded by Id because it is being stored with IsDefault set. Other
            // channels are updated even if they are already not default.
            foreach (var channel in Transaction.Query<Channel>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", model.ProjectId)
                .ToList().Where(channel => channel.Id != model.Id))
            {
                channel.IsDefault = false;
                Transaction.Update(channel);
            }
        }
    }
}
