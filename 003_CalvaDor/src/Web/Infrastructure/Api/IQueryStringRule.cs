/*
 * Query rule that also yields one query-string name and value pair, drawn from the rule context.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IQueryStringRule : IQueryRule, IRule
    {
        KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context);
    }
}
