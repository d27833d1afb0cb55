using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

/// <summary>
/// SQL Server generator that writes table hints as WITH (...) after each table and gathers query
/// hints into one trailing OPTION (...) clause.
/// </summary>
public sealed class RelationalQueryableExtensionSqlGenerator(QuerySqlGeneratorDependencies dependencies,
    IRelationalTypeMappingSource typeMappingSource,
    ISqlServerSingletonOptions sqlServerSingletonOptions)
    : SqlServerQuerySqlGenerator(dependencies, typeMappingSource, sqlServerSingletonOptions)
{
    /// <summary>
    /// A set, so a query hint found on several tables is written to OPTION only once.
    /// </summary>
    readonly HashSet<QueryHint> hintsToApply = [];

    protected override void GenerateRootCommand(Expression queryExpression)
    {
        // OPTION must follow the whole statement, so it is appended only after the base has
        // written the root command. VisitTable runs during that call and fills hintsToApply.
        base.GenerateRootCommand(queryExpression);

        if (hintsToApply.Count != 0)
        {
            // Hints are joined with commas and no spaces, so two hints give OPTION (x,y).
            var hintSql = string.Join(",", hintsToApply.Select(h => h.Value));
            Sql.AppendLine();
            Sql.Append($"OPTION ({hintSql})", false);
        }
    }

    protected override Expression VisitTable(TableExpression tableExpression)
    {
        // The base writes the table first, so the WITH clause follows it directly.
        var expression = base.VisitTable(tableExpression);

        // We don't need to delete the annotation from the expression because we use the visit table method.
        // This means they aren't directly involved in reduction of the expression tree.
        var tableHints = tableExpression.FindAnnotation("Octo:Relational.TableHints")?.Value as IReadOnlyList<TableHint>;

        if (tableHints != null && tableHints.Count > 0)
        {
            // Relies on each TableHint's string form. Joined with ", ", NoLock and RowLock would
            // give " WITH (NOLOCK, ROWLOCK)".
            var hintsAsString = string.Join(", ", tableHints);
            Sql.Append($" WITH ({hintsAsString})", false);
        }

        // We don't delete the annotation from the expression because we use the visit table method.
        // This means they aren't directly involved in reduction of expressions.
        // We still skip applying them each time a query hints value is applied for a given query.
        var queryHints = tableExpression.FindAnnotation("Octo:Relational.QueryHints")?.Value as IReadOnlyList<QueryHint>;
        if (queryHints != null && queryHints.Count > 0)
        {
            foreach (var queryHint in queryHints)
            {
                hintsToApply.Add(queryHint);
            }
        }

        return expression;
    }
}
