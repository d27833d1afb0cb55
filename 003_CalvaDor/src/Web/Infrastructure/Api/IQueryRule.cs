/*
 * Rule that takes a Nevermore query builder and returns a customized one, for any reference-type
 * model.
 */
using Nevermore;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IQueryRule : IRule
    {
        IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class;
    }
}
