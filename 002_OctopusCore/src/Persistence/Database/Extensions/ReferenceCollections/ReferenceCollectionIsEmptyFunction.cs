/*
 * Lets LINQ code call IsEmpty on a set of references and run it either in memory or in SQL. In
 * memory, IsEmpty is true when the set has no elements. In a query, the translator matches the
 * call by method name and declaring type, then hands its arguments to Translation. Translation
 * builds a predicate that is true when the column is NULL, an empty string or exactly "||".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Persistence.Database.Extensions.ReferenceCollections
{
    public static class ReferenceCollectionIsEmptyFunction
    {
        // a.ProjectIds.IsEmpty()
        public static bool IsEmpty<T>(this IReadOnlySet<T> matchExpression)
        {
            return matchExpression.None();
        }

        // ((a.ProjectIds = NULL OR a.ProjectIds = "") OR a.ProjectIds = "||")
        public static readonly Func<IReadOnlyList<SqlExpression>, SqlExpression> Translation =
            args =>
            {
                // Nests as (col = NULL OR col = '') OR col = '||'. Every comparison reuses
                // args[0]'s type mapping so that the constants compare as the column's own type.
                return new SqlBinaryExpression(
                    ExpressionType.OrElse,
                    new SqlBinaryExpression(
                        ExpressionType.OrElse,
                        new SqlBinaryExpression(ExpressionType.Equal, args[0], new SqlConstantExpression(null, typeof(string), new StringTypeMapping("nvarchar", DbType.String)), typeof(bool), args[0].TypeMapping),
                        new SqlBinaryExpression(ExpressionType.Equal, args[0], new SqlConstantExpression(string.Empty, new StringTypeMapping("nvarchar", DbType.String)), typeof(bool), args[0].TypeMapping),
                        typeof(bool),
                        args[0].TypeMapping),
                    new SqlBinaryExpression(ExpressionType.Equal, args[0], new SqlConstantExpression("||", new StringTypeMapping("nvarchar", DbType.String)), typeof(bool), args[0].TypeMapping),
                    typeof(bool),
                    args[0].TypeMapping);
            };
    }

    internal class ReferenceCollectionIsEmptyTranslator : IMethodCallTranslator
    {
        public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            // Returning null lets EF Core try the other registered translators for this call.
            if (method == null || method.Name != nameof(ReferenceCollectionIsEmptyFunction.IsEmpty))
                return null;

            if (method.DeclaringType == null)
                return null;

            // We need a reliable way to know when this class is being called. Types implementing the interface
            // can have different names, so use startswith.
            if (!method.DeclaringType.Name.StartsWith(nameof(ReferenceCollectionIsEmptyFunction)))
                return null;

            // Only the static class above qualifies. An IsEmpty method declared on any other type
            // is left untranslated.
            if (method.DeclaringType != typeof(ReferenceCollectionIsEmptyFunction))
                return null;

            // IsEmpty is a static extension method, so instance is null and arguments[0] holds the
            // collection column that Translation compares.
            return ReferenceCollectionIsEmptyFunction.Translation(arguments);
        }
    }
}
