/*
 * Registers IsEmpty methods as EF Core database functions so that LINQ checks for an empty
 * reference collection become SQL comparisons on the stored string column. Install maps the
 * non-generic IsEmpty. Install<T> closes the generic class by reflection and maps its IsEmpty the
 * same way. Both use one shared translation and parameter mapping. When called outside a query,
 * the C# bodies return the in-memory answer through None().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Functions
{
    public class ReferenceCollectionIsEmptyFunction
    {
        /// <summary>
        /// Open generic definition, closed over a particular tiny type each time Install&lt;T&gt;
        /// runs.
        /// </summary>
        static readonly Type ReferenceCollectionIsEmptyGenericDefinition = typeof(ReferenceCollectionIsEmptyFunction<>);


        /// <summary>
        /// Produces (column = NULL) OR (column = '') OR (column = '||'), so a stored value counts
        /// as empty when it is null, an empty string, or exactly '||'. For example, a column
        /// holding '||' fails the first two tests and matches the third. A column holding '|a|'
        /// matches none of them and is not empty. Each constant is typed nvarchar, and the whole
        /// expression takes the argument's type mapping.
        /// </summary>
        public static readonly Func<IReadOnlyList<SqlExpression>, SqlExpression> Translation = args =>
            new SqlBinaryExpression(
                ExpressionType.OrElse,
                new SqlBinaryExpression(
                    ExpressionType.OrElse,
                    new SqlBinaryExpression(
                        ExpressionType.Equal,
                        args[0],
                        new SqlConstantExpression(Expression.Constant(null), new StringTypeMapping("nvarchar", DbType.String)),
                        typeof(bool),
                        args[0].TypeMapping),
                    new SqlBinaryExpression(
                        ExpressionType.Equal,
                        args[0],
                        new SqlConstantExpression(Expression.Constant(string.Empty), new StringTypeMapping("nvarchar", DbType.String)),
                        typeof(bool),
                        args[0].TypeMapping),
                    typeof(bool),
                    args[0].TypeMapping),
                new SqlBinaryExpression(
                    ExpressionType.Equal,
                    args[0],
                    new SqlConstantExpression(Expression.Constant("||"), new StringTypeMapping("nvarchar", DbType.String)),
                    typeof(bool),
                    args[0].TypeMapping),
                typeof(bool),
                args[0].TypeMapping);

        /// <summary>
        /// The single parameter is mapped as nvarchar, the same type as the string constants in
        /// Translation.
        /// </summary>
        public static readonly (string, RelationalTypeMapping)[] ParameterTypeMapping = {
            ("matchExpression", new StringTypeMapping("nvarchar", dbType: DbType.String))
        };

        public static void Install(ModelBuilder modelBuilder)
        {
            // GetMethod finds IsEmpty by name, which works because the class declares exactly one
            // method with that name.
            modelBuilder
                .HasDbFunction(typeof(ReferenceCollectionIsEmptyFunction).GetMethod(nameof(IsEmpty)))
                .HasTranslation(Translation)
                .HasParameters(ParameterTypeMapping);
        }

        public static void Install<T>(ModelBuilder modelBuilder) where T : TinyType<string>
        {
            // Only this closed type's IsEmpty gets registered. Each tiny type whose collections
            // are tested in queries needs its own Install<T> call.
            var referenceCollectionIsEmptyFunction = ReferenceCollectionIsEmptyGenericDefinition.MakeGenericType(typeof(T));
            modelBuilder
                .HasDbFunction(referenceCollectionIsEmptyFunction.GetMethod(nameof(IsEmpty)))
                .HasTranslation(Translation)
                .HasParameters(ParameterTypeMapping);
        }

        /// <summary>
        /// Returns true when the collection has no elements.
        /// </summary>
        public static bool IsEmpty(ReferenceCollection matchExpression)
        {
            return matchExpression.None();
        }
    }

    public static class ReferenceCollectionIsEmptyFunction<T> where T : TinyType<string>
    {
        public static bool IsEmpty(ReferenceCollection<T> matchExpression)
        {
            return matchExpression.None();
        }
    }
}
