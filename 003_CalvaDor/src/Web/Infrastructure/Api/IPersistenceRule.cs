/*
 * Four hooks whose names mark stages of a save: before mapping, after mapping but before storing,
 * after storing, and after commit. Each receives the untyped model, the resource and the rule
 * context.
 */
namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IPersistenceRule : IRule
    {
        void BeforeMap(object model, object resource, ISpecialRuleContext context);
        void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context);
        void AfterStore(object model, object resource, ISpecialRuleContext context);
        void AfterCommit(object model, object resource, ISpecialRuleContext context);
    }
}
