/*
 * Hides frozen rows by adding an [IsFrozen] = 0 condition unless the request asks for
 * includeFrozen=true. QueryStringNameValuePair reports the raw includeFrozen value.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterVariableSetsByNotFrozenRule : IQueryStringRule
    {
        public string Description => "Filters the returned variables to those that are not frozen. The `includeFrozen=true` parameter can be specified return all variables.";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            // The comparison ignores case, so "TRUE" also skips the filter. A null value stays
            // null through ?. and so keeps the filter, as does any other text such as "yes".
            if (((string) context.Request.Query.includeFrozen)?.ToLower() == "true")
                return query;

            return query.Where("[IsFrozen] = 0");
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            return new KeyValuePair<string, object>("includeFrozen", (string) context.Request.Query.includeFrozen);
        }
    }
}
