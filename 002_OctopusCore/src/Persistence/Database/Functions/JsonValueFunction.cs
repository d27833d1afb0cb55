/*
 * Describes a SQL Server JSON_VALUE call, which pulls a scalar out of JSON text. It provides a
 * stub method that throws when run in .NET, its MethodInfo, an nvarchar mapping for the expression
 * argument, and a translation to the SQL function.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions
{
    public static class JsonValueFunction
    {
        public static string JsonValue(string expression, [NotParameterized] string path) => throw new NotSupportedException();

        public static readonly MethodInfo MethodInfo = typeof(JsonValueFunction).GetMethod(nameof(JsonValue));

        public static readonly (string, RelationalTypeMapping)[] ParameterTypeMapping =
        {
            ("expression", new StringTypeMapping("nvarchar", System.Data.DbType.String))
        };

        /// <summary>
        /// A NULL argument does not by itself make the result NULL. The result is still marked
        /// nullable because a path that finds nothing yields NULL.
        /// </summary>
        public static readonly Func<IReadOnlyList<SqlExpression>, SqlExpression> Translation =
            args => new SqlFunctionExpression(
                functionName: "JSON_VALUE",
                arguments: args,
                nullable: true,
                argumentsPropagateNullability: new[] { false, false },
                type: typeof(string),
                typeMapping: null);
    }
}
