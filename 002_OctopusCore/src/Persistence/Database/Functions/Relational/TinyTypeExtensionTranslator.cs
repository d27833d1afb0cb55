/*
 * Lets EF Core queries move between a tiny type and its underlying value without changing the SQL:
 * both paths return the same column, retyped. The method path handles a conversion whose return
 * type is a closed TinyType<>. The member path handles reading Value. Each finds the
 * SelectExpression owning the column by reading private fields through reflection. It then creates
 * a new column on the same table alias and name with the target CLR type. Any mismatch returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    public sealed class TinyTypeExtensionTranslator : IMethodCallTranslator, IMemberTranslator
    {
        readonly ISqlExpressionFactory sqlExpressionFactory;

        public TinyTypeExtensionTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            this.sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            // If this is a TinyTypeExtensions.ToXXX call then the instance will be null, and we'll have to
            // go dig out the table/selecter.
            if (method.Name != $"To{method.ReturnType.Name}")
                return null;

            if (!method.ReturnType.IsClosedTypeOf(typeof(TinyType<>)))
                return null;

            // Only a plain column argument can be retyped. Computed expressions are rejected.
            var arg = arguments[0] as ColumnExpression;

            if (arg == null)
                return null;

            var clause = SelectExpression(arg);

            if (clause == null)
                return null;

            // Single throws if no table, or more than one table, carries the argument's alias. The
            // type mapping is passed as null.
            return clause.CreateColumnExpression(clause.Tables.Single(t => t.Alias == arg.TableAlias), arg.Name, method.ReturnType, null);
        }

        public SqlExpression? Translate(SqlExpression? instance, MemberInfo member, Type returnType, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (member.Name != nameof(TinyType<string>.Value))
                return null;

            var memberType = member.DeclaringType;

            if (memberType == null)
                return null;

            // Returns null when the requested type is the declaring type itself, since there is
            // nothing to convert.
            if (memberType == returnType)
                return null;

            if (!memberType.IsClosedTypeOf(typeof(TinyType<>)))
                return null;

            var columnExpression = instance as ColumnExpression;

            if (columnExpression == null)
                return null;

            var clause = SelectExpression(columnExpression);

            if (clause == null)
                return null;

            // Same retyping as the method path, except the new column takes returnType, the type
            // of Value.
            return clause.CreateColumnExpression(clause.Tables.Single(t => t.Alias == columnExpression.TableAlias), columnExpression.Name, returnType, null);
        }

        static SelectExpression? SelectExpression(ColumnExpression instance)
        {
            // Reads the private _table and _selectExpression fields. If either field is missing or
            // unset, null is returned and the caller declines to translate.
            var tableFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var table = instance.GetType().GetField("_table", tableFlags)?.GetValue(instance);
            if (table == null)
                return null;

            var selectExpression = table.GetType().GetField("_selectExpression", tableFlags)?.GetValue(table);
            if (selectExpression == null)
                return null;

            return (SelectExpression)selectExpression!;
        }
    }
}
