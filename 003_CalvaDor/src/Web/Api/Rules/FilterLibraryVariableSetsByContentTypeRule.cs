/*
 * Limits library variable set queries to one content type from the contentType query parameter,
 * matched case-insensitively against VariableSetContentType names.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterLibraryVariableSetsByContentTypeRule : IQueryRule, IRule
    {
        public string Description { get; set; }

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var contentTypeString = (string) context.Request.Query.contentType;

            // Blank or unrecognised values return the query untouched. The builder is cast to the
            // LibraryVariableSet builder type, so this rule only works when TModel is
            // LibraryVariableSet; with any other model the cast throws once a valid content type
            // is supplied.
            if (!string.IsNullOrWhiteSpace(contentTypeString)
                && Enum.TryParse<VariableSetContentType>(
                    contentTypeString,
                    true,
                    out var contentType))
                return (IQueryBuilder<TModel>) ((IQueryBuilder<LibraryVariableSet>) query)
                    .Where("[ContentType] = @contentType")
                    .Parameter("contentType", contentType);

            return query;
        }
    }
}
