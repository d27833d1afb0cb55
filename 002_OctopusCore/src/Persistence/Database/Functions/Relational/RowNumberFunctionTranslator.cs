/*
 * Turns a RowNumber marker call into EF Core's RowNumberExpression, using the middle arguments as
 * partition columns and the already translated order-by clause as the orderings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    public sealed class RowNumberFunctionTranslator: IMethodCallTranslator
    {
        readonly ISqlExpressionFactory sqlExpressionFactory;

        internal RowNumberFunctionTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            this.sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            // Returning null leaves methods of other types to the remaining translators.
            if (method.DeclaringType != typeof(RowNumberFunctionExtensionMethods)) return null;

            if (method.Name != nameof(RowNumberFunctionExtensionMethods.RowNumber))
            {
                throw new InvalidOperationException($"Unexpected method '{method.Name}' in '{nameof(RowNumberFunctionExtensionMethods)}'.");
            }

            // For RowNumber(EF.Functions, a, b, orderBy) there are 4 arguments: Skip(1) drops
            // EF.Functions and Take(2) keeps a and b; the overload without partitions gives
            // Take(0) and an empty partition list.
            var partitions = arguments
                .Skip(1) // DbFunctions instance
                .Take(arguments.Count - 2) // arguments (skip first and last)
                .Select(e => sqlExpressionFactory.ApplyDefaultTypeMapping(e))
                .ToList();

            // The cast assumes WindowedOrderByFunctionTranslator has already turned the clause
            // into a WindowFunctionOrderingsExpression.
            var orderByClause = (WindowFunctionOrderingsExpression)arguments[^1];

            return new RowNumberExpression(partitions, orderByClause.Orderings, RelationalTypeMapping.NullMapping);
        }
    }
}
