/*
 * Filters documents by a trigger action type named in the triggerActionType query parameter, which
 * is parsed case-insensitively into TriggerActionType.
 */
using System;
using Nevermore;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterByTriggerActionTypeRule : IQueryRule
    {
        public string Description => "Filters the documents using the specified `triggerActionType` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var triggerActionTypeString = (string) context.Request.Query.triggerActionType;
            // Blank or unparsable values fall through to the unfiltered query. A valid value is
            // matched with LIKE against the serialized JSON column rather than compared with a
            // typed column.
            if (!String.IsNullOrEmpty(triggerActionTypeString))
                if (Enum.TryParse<TriggerActionType>(triggerActionTypeString, true, out var triggerActionType))
                    return query.Where("[JSON] LIKE @triggerActionType").LikeParameter("triggerActionType", triggerActionType);
            return query;
        }
    }
}
