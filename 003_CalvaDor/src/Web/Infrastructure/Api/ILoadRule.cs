/*
 * Load hook taking model, resource and rule context, plus a flag saying whether it invalidates the
 * ETag.
 */
namespace CalvaDor.Web.Infrastructure.Api
{
    public interface ILoadRule : IRule
    {
        bool InvalidatesETag { get; }
        void Loaded(object model, object resource, ISpecialRuleContext context);
    }
}
