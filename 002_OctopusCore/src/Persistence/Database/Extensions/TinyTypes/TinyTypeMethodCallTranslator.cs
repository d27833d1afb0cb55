/*
 * Turns a call to a tiny type's conversion method on a mapped column into that same column retyped
 * as the tiny type, so the call adds nothing to the SQL. Every other call returns null, leaving it
 * to other translators.
 */
using System.Reflection;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes
{
    public sealed class TinyTypeMethodCallTranslator : IMethodCallTranslator
    {
        public SqlExpression Translate(SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (method.Name != "To" + method.ReturnType.Name)
            {
                // Only supports To<TinyTypeClassName>.
                // Example: ToChannelId
                return null;
            }

            if (!method.ReturnType.IsClosedTypeOf(typeof(TinyType<>)))
            {
                // If this extension is is to be used on any tinytype member
                return null;
            }

            // The converted value must be a plain column reference; computed values or parameters
            // fall through untranslated.
            if (arguments[0] is not ColumnExpression column)
            {
                return null;
            }

            // Name, table alias and nullability are kept, and the type mapping is left null.
            return new ColumnExpression(column.Name, column.TableAlias, method.ReturnType, null, column.IsNullable);
        }
    }
}
