using System.Reflection;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes;

/// <summary>
/// Translates reading .Value on a tiny type column into the same column typed as the underlying
/// value, so SQL uses the stored column directly.
/// </summary>
public sealed class TinyTypeMemberTranslator : IMemberTranslator
{
    public SqlExpression? Translate(SqlExpression? instance,
        MemberInfo member,
        Type returnType,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        if (member.Name != "Value")
        {
            // only supports value accessor
            return null;
        }

        var memberType = member.DeclaringType;

        if (memberType == null)
        {
            // No member type info so no applicable category
            return null;
        }

        // Reading .Value on a type that returns its own type is left alone.
        if (memberType == returnType)
        {
            // Translate only if the return is a different type to the tiny type.
            // If the return type matches the tiny type we assume we are a type map on application code level.
            return null;
        }

        if (!memberType.IsClosedTypeOf(typeof(TinyType<>)))
        {
            // If this extension is is to be used on any tinytype member
            return null;
        }

        if (instance is not ColumnExpression column)
        {
            return null;
        }

        // The type mapping is left null for EF to infer. Name, table alias and nullability are
        // copied from the source column.
        return new ColumnExpression(column.Name, column.TableAlias, returnType, null, column.IsNullable);
    }
}
