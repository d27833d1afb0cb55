/*
 * Translates Contains calls on ReferenceCollection and ReferenceCollection<T> in EF Core queries
 * into the SQL built by ReferenceCollectionContainsFunction.Translation. Returning null means this
 * translator declines the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    public sealed class ReferenceCollectionContainsTranslator : IMethodCallTranslator
    {
        readonly ISqlExpressionFactory sqlExpressionFactory;

        public ReferenceCollectionContainsTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            this.sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (instance == null || method.Name != nameof(ReferenceCollection.Contains))
                return null;

            // This prefix test lets both the non-generic type and generic closed types through,
            // since the generic type's Name is ReferenceCollection`1.
            if (!instance.Type.Name.StartsWith("ReferenceCollection"))
                return null;

            var argument = arguments[0];
            var instanceIsTableColumn = instance is ColumnExpression;
            var argumentIsTableColumn = argument is ColumnExpression;
            // The collection must be a column. The first flag covers a non-column argument, such
            // as a parameter, and the second covers a column argument. A collection that is not a
            // column fails both flags.
            var instanceHasTableColumn = instanceIsTableColumn && !argumentIsTableColumn;
            var argumentHasTableColumn = instanceIsTableColumn && argumentIsTableColumn;

            if (!instanceHasTableColumn && !argumentHasTableColumn)
                return null;

            // The non-generic collection accepts an argument of any type, which gets the factory's
            // default type mapping.
            if (instance.Type == typeof(ReferenceCollection))
                return ReferenceCollectionContainsFunction.Translation([instance, sqlExpressionFactory.ApplyDefaultTypeMapping(argument)]);

            // Comparing against the open generic's Name accepts any closed ReferenceCollection<T>.
            if (instance.Type.Name != typeof(ReferenceCollection<>).Name)
                return null;

            // Only string arguments or tiny types over string pass. For example, a TinyType<int>
            // argument gets past this check but is rejected by the next one.
            var argumentType = argument.Type;
            if (!argumentType.IsTinyType() && argumentType != typeof(string))
                return null;

            if (argumentType.IsTinyType() && argumentType.UnderlyingValueType() != typeof(string))
                return null;

            return ReferenceCollectionContainsFunction.Translation(
                new[] {instance, sqlExpressionFactory.ApplyDefaultTypeMapping(argument)});
        }
    }
}
