/*
 * Narrows a query to documents whose AccountType column appears in the comma-separated accountType
 * query-string value. The value goes in as one list parameter of an IN clause. With no such value
 * the query is returned unchanged.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Accounts;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterByAccountTypesRule : IQueryRule
    {
        public string Description => "Filters the documents using the specified `accountType` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context)
            where TModel : class
        {
            var request = context.Request;
            string[] accountTypes;
            if (request.Query.accountType.HasValue)
            {
                // Example: accountType=A,B gives the list [A, B]. Split does not trim, so "A, B"
                // gives a second entry with a leading space.
                accountTypes = ((string) request.Query.accountType.Value).Split(',');
            }
            else
            {
                accountTypes = new string[] {};
            }
            
            // No account types means no filter is added, so every document still matches.
            if (!accountTypes.Any())
                return query;

            return query
                .Where("[AccountType] IN @accountType")
                .Parameter("accountType", accountTypes);
        }
    }
}
