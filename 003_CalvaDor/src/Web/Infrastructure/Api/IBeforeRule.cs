/*
 * Rule hook given the special rule context, which exposes a settable VetoResponse for answering
 * early.
 */
namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IBeforeRule : IRule
    {
        void Before(ISpecialRuleContext context);
    }
}
