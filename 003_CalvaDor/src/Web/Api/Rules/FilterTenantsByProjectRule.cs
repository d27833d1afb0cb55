/*
 * Narrows a tenant query to rows whose ProjectIds column matches the `projectId` query-string
 * value through LikePipedParameter. It also returns that value as a name/value pair.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterTenantsByProjectRule : IQueryStringRule
    {
        public string Description =>
            "Filters the returned tenants by the specified `projectId`"; 
        
        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            string projectId = (string)context.Request.Query.projectId;
            
            // Unlike the name rule, whitespace-only values are also ignored, so a projectId of
            // three spaces returns the query unchanged.
            if (String.IsNullOrWhiteSpace(projectId))
            {
                return query;
            }

            return query.Where("[ProjectIds] LIKE @projectId").LikePipedParameter("projectId", projectId);
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            var projectId = (string)context.Request.Query.projectId;
            return new KeyValuePair<string, object>("projectId", projectId);
        }
    }
}
