/*
 * Two visitors attach an annotation's name and value to table expressions in a query tree: one to
 * a single given table, the other to every table it meets. A matched table is replaced by what
 * AddAnnotation returns and is not visited further.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

internal sealed class AnnotationApplyingExpressionVisitor : ExpressionVisitor
{
    readonly TableExpression tableExpression;
    readonly IAnnotation annotation;

    public AnnotationApplyingExpressionVisitor(TableExpression tableExpression,
        IAnnotation annotation)
    {
        this.tableExpression = tableExpression;
        this.annotation = annotation;
    }

    public override Expression Visit(Expression? expression)
    {
        // Anything not equal to the target is visited normally, so its children are still
        // searched.
        if (!tableExpression.Equals(expression))
        {
            return base.Visit(expression);
        }

        return tableExpression.AddAnnotation(annotation.Name, annotation.Value);
    }
}

internal sealed class AllTablesAnnotationApplyingExpressionVisitor : ExpressionVisitor
{
    readonly IAnnotation annotation;

    public AllTablesAnnotationApplyingExpressionVisitor(IAnnotation annotation)
    {
        this.annotation = annotation;
    }

    public override Expression Visit(Expression? expression)
    {
        // Any non-table node is walked into, so nested tables are reached too.
        if (expression is not TableExpression table)
        {
            return base.Visit(expression);
        }

        return table.AddAnnotation(annotation.Name, annotation.Value);
    }
}
