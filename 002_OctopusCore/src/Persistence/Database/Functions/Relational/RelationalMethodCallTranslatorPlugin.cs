/*
 * Supplies EF Core's method-call translation with the row-number and windowed order-by
 * translators, both built on the injected ISqlExpressionFactory.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    sealed class RelationalMethodCallTranslatorPlugin: IMethodCallTranslatorPlugin
    {
        public RelationalMethodCallTranslatorPlugin(ISqlExpressionFactory sqlExpressionFactory)
        {
            // Both translators return null for methods declared elsewhere, leaving those to other
            // translators.
            var translators = new List<IMethodCallTranslator>
            {
                new RowNumberFunctionTranslator(sqlExpressionFactory),
                new WindowedOrderByFunctionTranslator(sqlExpressionFactory),
            };

            Translators = translators;
        }

        public IEnumerable<IMethodCallTranslator> Translators { get; }
    }
}
