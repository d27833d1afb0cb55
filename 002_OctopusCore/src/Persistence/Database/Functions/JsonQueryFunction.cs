/*
 * Describes a SQL Server JSON_QUERY call for LINQ queries. It provides a stub method that throws
 * if run in .NET, that stub's MethodInfo, an nvarchar mapping for the expression argument, and a
 * translation that turns the two query arguments into the SQL function call.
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
    public static class JsonQueryFunction
    {
        /// <summary>
        /// The path argument is marked NotParameterized, so EF Core inlines it as a literal in the
        /// SQL instead of sending it as a parameter.
        /// </summary>
        public static string JsonQuery(string expression, [NotParameterized] string path) => throw new NotSupportedException();

        public static readonly MethodInfo MethodInfo = typeof(JsonQueryFunction).GetMethod(nameof(JsonQuery));

        public static readonly (string, RelationalTypeMapping)[] ParameterTypeMapping =
        {
            ("expression", new StringTypeMapping("nvarchar", System.Data.DbType.String))
        };

        public static readonly Func<IReadOnlyList<SqlExpression>, SqlExpression> Translation =
            args => new SqlFunctionExpression(
                functionName: "JSON_QUERY",
                arguments: args,
                nullable: true,
                argumentsPropagateNullability: new[] { false, false },
                type: typeof(string),
                typeMapping: null);
    }
}
