/*
 * Registers only ShouldNeverExecuteRestriction for ChannelVersionRule, so this map defines no
 * permission or scope rules for that type.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ChannelVersionRuleRestriction : DocumentRestrictions<ChannelVersionRule>
    {
        public ChannelVersionRuleRestriction()
        {
            Add<ShouldNeverExecuteRestriction<ChannelVersionRule>>();
        }
    }
}
