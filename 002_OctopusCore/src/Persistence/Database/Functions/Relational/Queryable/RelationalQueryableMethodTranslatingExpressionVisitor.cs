/*
 * Extends the SQL Server query translator so that three custom queryable methods, AsSubQuery,
 * WithTableHints and WithQueryHints, become changes to the SELECT expression tree. Calls declared
 * on RelationalQueryableExtensionMethods are handled here first. Any other call, or one these
 * translators return null for, goes to the base visitor. Hints travel as annotations under the
 * Octo:Relational.TableHints and Octo:Relational.QueryHints keys, set on table expressions for
 * later stages to read.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

public sealed class RelationalQueryableMethodTranslatingExpressionVisitor : SqlServerQueryableMethodTranslatingExpressionVisitor
{
    public RelationalQueryableMethodTranslatingExpressionVisitor(
        QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
        RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
        SqlServerQueryCompilationContext queryCompilationContext,
        ISqlServerSingletonOptions sqlServerSingletonOptions)
        : base(dependencies, relationalDependencies, queryCompilationContext, sqlServerSingletonOptions)
    {
    }

    /// <summary>
    ///     Copy constructor.
    /// </summary>
    /// <param name="parentVisitor">Parent visitor to copy from.</param>
    private RelationalQueryableMethodTranslatingExpressionVisitor(RelationalQueryableMethodTranslatingExpressionVisitor parentVisitor)
        : base(parentVisitor)
    {
    }

    /// <summary>
    /// Subqueries are translated by a copy of this visitor, so the custom methods also work inside
    /// nested queries.
    /// </summary>
    protected override QueryableMethodTranslatingExpressionVisitor CreateSubqueryVisitor()
        => new RelationalQueryableMethodTranslatingExpressionVisitor(this);

    protected override Expression? VisitMethodCall(MethodCallExpression methodCallExpression)
        => TranslateRelationalMethods(methodCallExpression) ?? base.VisitMethodCall(methodCallExpression);

    private Expression? TranslateRelationalMethods(MethodCallExpression methodCallExpression)
    {
        if (methodCallExpression.Method.DeclaringType != typeof(RelationalQueryableExtensionMethods))
            return null;

        // An unknown method name on the extension class yields null, which leaves the call to the
        // base visitor.
        var translated = methodCallExpression.Method.Name switch
        {
            nameof(RelationalQueryableExtensionMethods.AsSubQuery) => TranslateAsSubQuery(methodCallExpression),
            nameof(RelationalQueryableExtensionMethods.WithTableHints) => TranslateTableHints(methodCallExpression),
            nameof(RelationalQueryableExtensionMethods.WithQueryHints) => TranslateQueryHints(methodCallExpression),
            _ => null
        };

        return translated;
    }

    private Expression? TranslateAsSubQuery(MethodCallExpression methodCallExpression)
    {
        // If the source does not translate to a shaped query, null hands the whole call back to
        // the base visitor.
        if (Visit(methodCallExpression.Arguments[0]) is not ShapedQueryExpression shapedQueryExpression)
        {
            return null;
        }

        var selectExpression = (SelectExpression)shapedQueryExpression.QueryExpression;
        // PushdownIntoSubquery changes the select in place, wrapping the query so far as a derived
        // table. Operators applied afterwards work on that subquery, and the same shaped
        // expression is returned.
        selectExpression.PushdownIntoSubquery();
        return shapedQueryExpression;
    }

    private Expression? TranslateTableHints(MethodCallExpression methodCallExpression)
    {
        var source = GetShapedQueryExpression(methodCallExpression);
        var hintsExpression = (TableHintsExpression)methodCallExpression.Arguments[1];
        // The hints argument is cast directly, so any other expression type throws
        // InvalidCastException. A null hint list throws, while an empty one leaves the query
        // unchanged.
        var tableHints = hintsExpression.Value ?? throw new Exception("No table hints provided.");

        if (tableHints.Count == 0)
        {
            return source;
        }

        var selectExpression = AddAnnotationToFirstTable((SelectExpression)source.QueryExpression, new Annotation("Octo:Relational.TableHints", tableHints));
        return source.Update(selectExpression, source.ShaperExpression);
    }

    private Expression? TranslateQueryHints(MethodCallExpression methodCallExpression)
    {
        var source = GetShapedQueryExpression(methodCallExpression);
        var queryHintsExpression = (QueryHintsExpression)methodCallExpression.Arguments[1];
        var queryHints = queryHintsExpression.Value ?? throw new Exception("No query hints provided.");

        if (queryHints.Count == 0)
        {
            return source;
        }

        var selectExpression = (SelectExpression)source.QueryExpression;
        // Query hints are read from table expressions by the generator and apply to the whole
        // statement, so they attach to every table, joined ones included.
        var newSelectExpression = (SelectExpression)new AllTablesAnnotationApplyingExpressionVisitor(new Annotation("Octo:Relational.QueryHints", queryHints)).Visit(selectExpression);
        return source.Update(newSelectExpression, source.ShaperExpression);
    }

    private ShapedQueryExpression GetShapedQueryExpression(MethodCallExpression methodCallExpression)
    {
        if (Visit(methodCallExpression.Arguments[0]) is not ShapedQueryExpression shapedQueryExpression)
        {
            // Unlike AsSubQuery, a source that fails to translate is an error here rather than a
            // fallback to the base visitor.
            throw new InvalidOperationException(
                CoreStrings.TranslationFailed(methodCallExpression.Print()));
        }

        return shapedQueryExpression;
    }

    /// <summary>
    /// Table hints need exactly one plain table. A query with a join has two tables and throws. A
    /// query already pushed into a subquery has one table, but it is a SelectExpression rather than
    /// a TableExpression, so it throws too.
    /// </summary>
    private static SelectExpression AddAnnotationToFirstTable(SelectExpression selectExpression, IAnnotation annotation)
    {
        var tables = selectExpression.Tables;
        if (tables.Count == 0)
        {
            throw new InvalidOperationException($"No tables found to add annotation '{annotation.Name}' to.");
        }

        if (tables.Count > 1)
        {
            throw new InvalidOperationException($"Multiple tables found to add annotation '{annotation.Name}' to. Expressions: {string.Join(", ", tables.Select(t => t.Print()))}");
        }

        var table = selectExpression.Tables.First();
        if (table is not TableExpression firstTable)
        {
            throw new InvalidOperationException($"Annotation '{annotation.Name}' can be applied to tables only but found '{table.GetType().Name}'. Expression: {table.Print()}");
        }

        // The annotation is applied by rewriting the tree, and the rewritten select is what goes
        // back into the shaped query.
        return (SelectExpression)new AnnotationApplyingExpressionVisitor(firstTable, annotation).Visit(selectExpression);
    }

    private sealed class AnnotationApplyingExpressionVisitor : ExpressionVisitor
    {
        readonly TableExpressionBase targetExpression;
        readonly IAnnotation annotation;

        public AnnotationApplyingExpressionVisitor(TableExpressionBase targetExpression, IAnnotation annotation)
        {
            this.targetExpression = targetExpression;
            this.annotation = annotation;
        }

        /// <summary>
        /// Equals finds the target table. The match is replaced by the result of AddAnnotation and
        /// its children are not visited. Every other node is visited normally, so its parents are
        /// rebuilt around the annotated table.
        /// </summary>
        public override Expression? Visit(Expression? expression)
            => targetExpression.Equals(expression)
                ? targetExpression.AddAnnotation(this.annotation.Name, this.annotation.Value)
                : base.Visit(expression);
    }
}
