/*
 * SQL Server queryable-method translator that offers every method call to
 * TranslateRelationalMethods first and falls back to the standard SQL Server translation only when
 * that returns null. CreateSubqueryVisitor keeps subqueries on this same type so they get the same
 * hook.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

/// <summary>
/// https://github.com/dotnet/efcore/blob/7bc3e25a5ed64752ef9d175b3cfa6a19a944328c/src/EFCore.SqlServer/Update/Internal/SqlServerQueryableMethodTranslatingExpressionVisitor.cs
/// </summary>
public class OctopusSqlServerQueryableMethodTranslatingExpressionVisitor : SqlServerQueryableMethodTranslatingExpressionVisitor
{
    public OctopusSqlServerQueryableMethodTranslatingExpressionVisitor(
        QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
        RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
        SqlServerQueryCompilationContext queryCompilationContext,
        ISqlServerSingletonOptions sqlServerSingletonOptions)
        : base(dependencies, relationalDependencies, queryCompilationContext, sqlServerSingletonOptions)
    {
    }

    /// <summary>
    /// Builds a subquery visitor from its parent through the base copy constructor.
    /// </summary>
    protected OctopusSqlServerQueryableMethodTranslatingExpressionVisitor(
        OctopusSqlServerQueryableMethodTranslatingExpressionVisitor parentVisitor)
        : base(parentVisitor)
    {
    }

    protected override QueryableMethodTranslatingExpressionVisitor CreateSubqueryVisitor()
    {
        // Without this override, subqueries would be translated by the plain SQL Server visitor
        // and would skip the TranslateRelationalMethods step.
        return new OctopusSqlServerQueryableMethodTranslatingExpressionVisitor(this);
    }

    protected override Expression VisitMethodCall(MethodCallExpression methodCallExpression)
    {
        var translated = this.TranslateRelationalMethods(methodCallExpression);
        return translated is not null ? translated : base.VisitMethodCall(methodCallExpression);
    }
}
