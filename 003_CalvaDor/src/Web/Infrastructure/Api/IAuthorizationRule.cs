/*
 * Rule hook that authorizes an action using only the special rule context, returning nothing.
 */
namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IAuthorizationRule : IRule
    {
        void AuthorizeAction(ISpecialRuleContext context);
    }
}
