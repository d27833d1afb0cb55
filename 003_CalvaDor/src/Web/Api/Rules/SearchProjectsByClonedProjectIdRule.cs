/*
 * Restricts a project query to rows whose ClonedFromProjectId equals the request's
 * `clonedFromProjectId` value, and echoes that value back as a query-string pair.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SearchProjectsByClonedProjectIdRule : IQueryStringRule, IQueryRule
    {
        public string Description => "Filters the returned projects by the specified `clonedFromProjectId` fragment (I.e. which projects have been cloned from the given ProjectId).";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            string clonedFromProjectId = (string)context.Request.Query.clonedFromProjectId;        
            // Absent or empty values skip filtering; an exact equality match is used here rather
            // than the LIKE matching of the name rules.
            if (string.IsNullOrEmpty(clonedFromProjectId))
                return query;
                    
            return query.Where("[ClonedFromProjectId] = @clonedFromProjectId").Parameter("clonedFromProjectId", clonedFromProjectId);
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            const string name = "clonedFromProjectId";
            // The value may be null when the parameter was not sent.
            return new KeyValuePair<string, object>(name, (string)context.Request.Query.clonedFromProjectId);
        }
    }
}
