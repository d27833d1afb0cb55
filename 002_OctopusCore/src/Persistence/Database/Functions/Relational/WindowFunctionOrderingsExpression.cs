/*
 * SQL expression node that carries the column orderings built by the windowed order-by translator
 * until RowNumberFunctionTranslator copies them into a RowNumberExpression. It stands for a
 * WindowFunctionOrderByClause value and has no SQL form of its own: if it reaches SQL generation,
 * Accept throws. Visiting and AddColumns return new nodes instead of changing this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions.Relational;

public sealed class WindowFunctionOrderingsExpression : SqlExpression
{
    /// <summary>
    /// GetConstructors returns public constructors only, and there is exactly one, so Single
    /// succeeds; Quote rebuilds the node through it.
    /// </summary>
    private static readonly ConstructorInfo QuotingConstructor = typeof(WindowFunctionOrderingsExpression).GetConstructors().Single();

    public IReadOnlyList<OrderingExpression> Orderings { get; }

    public WindowFunctionOrderingsExpression(IReadOnlyList<OrderingExpression> orderings)
        : base(typeof(WindowFunctionOrderByClause), RelationalTypeMapping.NullMapping)
    {
        Orderings = orderings ?? throw new ArgumentNullException(nameof(orderings));
    }

    protected override Expression Accept(ExpressionVisitor visitor)
    {
        // Reaching the SQL generator means the clause was left in the final SQL tree instead of
        // being consumed by a RowNumber translation.
        if (visitor is QuerySqlGenerator)
        {
            throw new NotSupportedException(
                "The window function contains some expressions not supported by the Entity Framework. " +
                "One of the reason is the creation of new objects like: 'new { e.MyProperty, e.MyOtherProperty }'.");
        }

        return base.Accept(visitor);
    }

    protected override Expression VisitChildren(ExpressionVisitor visitor)
    {
        var orderings = visitor.VisitExpressions(Orderings);
        // Comparing by reference works because VisitExpressions returns the original list when no
        // ordering changed.
        return orderings != Orderings
            ? new WindowFunctionOrderingsExpression(orderings)
            : this;
    }

    public override Expression Quote()
        => New(
            QuotingConstructor,
            NewArrayInit(
                typeof(OrderingExpression),
                Orderings.Select(o => o.Quote())));

    protected override void Print(ExpressionPrinter expressionPrinter)
    {
        ArgumentNullException.ThrowIfNull(expressionPrinter);

        expressionPrinter.VisitCollection(Orderings);
    }

    public WindowFunctionOrderingsExpression AddColumns(IEnumerable<OrderingExpression> orderings)
    {
        ArgumentNullException.ThrowIfNull(orderings);

        // Appends after the existing orderings and leaves this instance unchanged.
        return new WindowFunctionOrderingsExpression(Orderings.Concat(orderings).ToList());
    }

    public override bool Equals(object? obj)
        => obj is not null
            && (ReferenceEquals(this, obj) || (obj is WindowFunctionOrderingsExpression expression && Equals(expression)));

    /// <summary>
    /// Equal only when base equality holds and the orderings match element by element in the same
    /// order; GetHashCode below hashes the same orderings in order, keeping the two consistent.
    /// </summary>
    private bool Equals(WindowFunctionOrderingsExpression expression)
        => base.Equals(expression)
            && Orderings.SequenceEqual(expression.Orderings);

    public override int GetHashCode()
    {
        var hash = default(HashCode);
        hash.Add(base.GetHashCode());

        for (var i = 0; i < Orderings.Count; i++)
        {
            hash.Add(Orderings[i]);
        }

        return hash.ToHashCode();
    }
}
