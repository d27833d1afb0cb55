/*
 * Translates a membership test into a LIKE comparison that looks for a value inside a
 * pipe-delimited string column.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Octopus.Core.Persistence.Database.Functions
{
    public static class ReferenceCollectionContainsFunction
    {
        public static readonly Func<IReadOnlyList<SqlExpression>, SqlExpression> Translation =
            args =>
            {
                // Builds args[0] LIKE CONCAT('%|', args[1], '|%'), so the value must sit between
                // two pipes. For a column holding |a|bc|, the value bc matches, while b does not
                // because no pipe follows it. The CONCAT reuses the type and mapping of args[1].
                return new LikeExpression(
                    args[0],
                    new SqlFunctionExpression(
                        functionName: "CONCAT",
                        arguments: new[]
                        {
                            new SqlConstantExpression("%|", new Microsoft.EntityFrameworkCore.Storage.StringTypeMapping("nvarchar", System.Data.DbType.String)),
                            args[1],
                            new SqlConstantExpression("|%", new Microsoft.EntityFrameworkCore.Storage.StringTypeMapping("nvarchar", System.Data.DbType.String))
                        },
                        nullable: false,
                        argumentsPropagateNullability: new[] { false, false, false },
                        type: args[1].Type,
                        typeMapping: args[1].TypeMapping),
                    null,
                    null);
            };
    }
}
