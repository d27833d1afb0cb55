/*
 * A rule that returns RulePermissions for a given model object.
 */
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public interface IProvidePermissionsRule : IRule
    {
        RulePermissions GetRulePermissions(object model);
    }
}
