/*
 * Narrows a tenant query to rows whose Name column matches the `name` query-string value, leaving
 * the query untouched when that value is missing or empty. It also returns that value as a
 * name/value pair.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterTenantsByNameRule : IQueryStringRule
    { 
        public string Description => "Filters the returned tenants by the specified `name` fragment"; 

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        { 
            var name = context.Request.Query.name; 

            // An absent or empty name adds no WHERE clause, so every tenant stays in the result.
            if (string.IsNullOrEmpty(name))
            {
                return query; 
            }
            return query.Where("[Name] LIKE @name").LikeParameter("name", (string)name.ToString());
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            var name = (string)context.Request.Query.name;
            return new KeyValuePair<string, object>("name", name);
        }
    }
} 
