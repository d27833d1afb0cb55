/*
 * Counts the stored channels of the model's project and vetoes with a 400 Bad Request when exactly
 * one exists, after the base BeforeMap hook has run.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotDeleteLastChannelRule : PersistenceRule<Channel, ChannelResource>
    {
        public override string Description => "You cannot delete the last channel.";
        public IRelationalTransaction Transaction { get; set; }

        protected override void BeforeMap(Channel model, ChannelResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);
            // The count uses a parameterised SQL filter on ProjectId. If the channel being handled
            // is already stored, it is counted too. Any count other than 1, including 0, lets the
            // request through.
            var remainingChannels = Transaction.Query<Channel>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", model.ProjectId)
                .Count();
            if (remainingChannels == 1)
            {
                context.VetoResponse = ErrorResponse.BadRequest(new[] { "You cannot delete the only remaining channel" });
            }
        }
    }
}
