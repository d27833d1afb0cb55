/*
 * Blocks a channel operation before mapping, with a 400 Bad Request, when the channel model is
 * flagged as the project's default. The rule's own Description is used as the error text.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotDeleteDefaultChannelRule : PersistenceRule<Channel, ChannelResource>
    {
        public override string Description => "You cannot delete the default channel.";

        protected override void BeforeMap(Channel model, ChannelResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);
            if (model.IsDefault)
            {
                context.VetoResponse = ErrorResponse.BadRequest(new[] { Description });
            }
        }
    }
}
