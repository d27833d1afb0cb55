/*
 * Marks channel version rules as a model with no restriction rules.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Model.Projects;
        
    public class ChannelVersionRuleRestriction : IsNotARestrictableModel<ChannelVersionRule>
    {
    }
}
