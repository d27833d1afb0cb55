/*
 * Rule hook receiving a Nancy response together with the special rule context.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IAfterRule : IRule
    {
        void After(Response result, ISpecialRuleContext context);
    }
}
