/*
 * Translates the order-by marker calls into WindowFunctionOrderingsExpression nodes, giving each
 * column its default type mapping and a direction: ascending for OrderBy and ThenBy, descending
 * for OrderByDescending.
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

namespace Octopus.Core.Persistence.Database.Functions.Relational;

public sealed class WindowedOrderByFunctionTranslator : IMethodCallTranslator
{
    readonly ISqlExpressionFactory sqlExpressionFactory;

    internal WindowedOrderByFunctionTranslator(ISqlExpressionFactory sqlExpressionFactory)
    {
        this.sqlExpressionFactory = sqlExpressionFactory;
    }

    public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        // Other types get null so further translators can handle them.
        if (method.DeclaringType != typeof(WindowedOrderByFunctionExtensionMethods))
        {
            return null;
        }

        switch (method.Name)
        {
            case nameof(WindowedOrderByFunctionExtensionMethods.OrderBy):
                // Skip(1) drops the DbFunctions receiver, leaving the single column argument.
                return new WindowFunctionOrderingsExpression(
                    arguments
                        .Skip(1)
                        .Select(e => new OrderingExpression(sqlExpressionFactory.ApplyDefaultTypeMapping(e), true))
                        .ToList());

            case nameof(WindowedOrderByFunctionExtensionMethods.OrderByDescending):
                return new WindowFunctionOrderingsExpression(
                    arguments
                        .Skip(1)
                        .Select(e => new OrderingExpression(sqlExpressionFactory.ApplyDefaultTypeMapping(e), false))
                        .ToList());

            case nameof(WindowedOrderByFunctionExtensionMethods.ThenBy):
                // Here arguments[0] is the clause to extend, already translated from the inner
                // call. For EF.Functions.OrderBy(x.A).ThenBy(x.B), OrderBy yields [A asc], then
                // ThenBy receives [that node, B] and returns [A asc, B asc].
                var orderings = arguments
                    .Skip(1)
                    .Select(e => new OrderingExpression(sqlExpressionFactory.ApplyDefaultTypeMapping(e), true));

                return ((WindowFunctionOrderingsExpression)arguments[0]).AddColumns(orderings);

            default:
                // Any new method on the marker class needs a case here, or translating it throws.
                throw new InvalidOperationException($"Unexpected method '{method.Name}' in '{nameof(WindowedOrderByFunctionExtensionMethods)}'.");
        }
    }
}
