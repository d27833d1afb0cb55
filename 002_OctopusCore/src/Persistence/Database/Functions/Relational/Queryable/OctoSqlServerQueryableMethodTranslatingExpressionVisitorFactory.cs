/*
 * Gives Entity Framework Core a queryable method translating visitor for each query compilation,
 * built from the dependencies and SQL Server options captured by the primary constructor.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

public sealed class OctoSqlServerQueryableMethodTranslatingExpressionVisitorFactory(QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
    RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
    ISqlServerSingletonOptions sqlServerSingletonOptions)
    : IQueryableMethodTranslatingExpressionVisitorFactory
{
    public QueryableMethodTranslatingExpressionVisitor Create(QueryCompilationContext queryCompilationContext)
    {
        // The explicit cast throws InvalidCastException for any compilation context that is not a
        // SqlServerQueryCompilationContext, so this factory only works with the SQL Server
        // provider.
        return new RelationalQueryableMethodTranslatingExpressionVisitor(dependencies,
            relationalDependencies,
            (SqlServerQueryCompilationContext)queryCompilationContext,
            sqlServerSingletonOptions);
    }
}
