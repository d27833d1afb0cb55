/*
 * Narrows library variable set queries by the contentType query-string value when it names a
 * VariableSetContentType, ignoring case; otherwise the query is returned unchanged.
 */
using System;
using Nancy;
using Octopus.Client.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterLibraryVariableSetsRule : IQueryRule
    {
        public string Description { get; set; }

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            // A missing parameter casts to a null string, which the blank check below handles.
            var contentType = (string)((DynamicDictionary)context.Request.Query)["contentType"];
            VariableSetContentType filterByContentType;
            if (!String.IsNullOrWhiteSpace(contentType) && Enum.TryParse(contentType, true, out filterByContentType))
            {
                // The enum's name is written into the Where clause; the cast requires the query to
                // be an IQueryBuilder<LibraryVariableSet>.
                return (IQueryBuilder<TModel>) ((IQueryBuilder<LibraryVariableSet>) query).Where("ContentType = '" + filterByContentType + "'");
            }
            
            return query;
        }
    }
}
