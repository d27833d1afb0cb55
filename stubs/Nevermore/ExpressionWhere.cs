// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Linq.Expressions;

namespace Nevermore
{
    /// <summary>
    /// Where with a predicate on the document's properties, e.g. <c>query.Where(a => a.ServerTaskId == task.Id)</c>:
    /// comparisons of a property (a column) with a value, joined by &amp;&amp; and ||, a bool property, and
    /// comparisons with null. Values become parameters.
    /// </summary>
    public static class ExpressionQueryBuilderExtensions
    {
        public static IQueryBuilder<TRecord> Where<TRecord>(this IQueryBuilder<TRecord> query, Expression<Func<TRecord, bool>> predicate) where TRecord : class
        {
            var values = new List<(string name, object value)>();
            var baseName = QueryBuilderHelpers.ParameterNameFor(query, "p");
            var sql = Translate(predicate.Body, predicate.Parameters[0], values, baseName);
            query = query.Where(sql);
            foreach (var (name, value) in values)
                query = query.Parameter(name, value);
            return query;
        }

        static string Translate(Expression expression, ParameterExpression record, List<(string name, object value)> values, string baseName)
        {
            switch (expression)
            {
                case BinaryExpression { NodeType: ExpressionType.AndAlso or ExpressionType.OrElse } logical:
                    var joiner = logical.NodeType == ExpressionType.AndAlso ? " AND " : " OR ";
                    return "(" + Translate(logical.Left, record, values, baseName) + joiner + Translate(logical.Right, record, values, baseName) + ")";
                case BinaryExpression comparison when Operator(comparison.NodeType) is { } op:
                    var (column, other, flipped) = ColumnOf(comparison.Left, record) is { } left
                        ? (left, comparison.Right, false)
                        : ColumnOf(comparison.Right, record) is { } right
                            ? (right, comparison.Left, true)
                            : throw new NotSupportedException($"The condition {comparison} compares no property of the document.");
                    var value = Evaluate(other);
                    if (value == null)
                    {
                        if (comparison.NodeType == ExpressionType.Equal) return $"[{column}] IS NULL";
                        if (comparison.NodeType == ExpressionType.NotEqual) return $"[{column}] IS NOT NULL";
                    }

                    var name = $"{baseName}{values.Count}";
                    values.Add((name, value));
                    return flipped ? $"@{name} {op} [{column}]" : $"[{column}] {op} @{name}";
                case UnaryExpression { NodeType: ExpressionType.Not } not:
                    return "NOT (" + Translate(not.Operand, record, values, baseName) + ")";
                case MemberExpression member when ColumnOf(member, record) is { } boolColumn && member.Type == typeof(bool):
                    return $"[{boolColumn}] = 1";
                default:
                    throw new NotSupportedException($"The condition {expression} cannot be turned into SQL.");
            }
        }

        static string Operator(ExpressionType type) => type switch
        {
            ExpressionType.Equal => "=",
            ExpressionType.NotEqual => "<>",
            ExpressionType.GreaterThan => ">",
            ExpressionType.GreaterThanOrEqual => ">=",
            ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=",
            _ => null
        };

        /// <summary>The column a side names: a property of the record (through a conversion, if any).</summary>
        static string ColumnOf(Expression expression, ParameterExpression record)
        {
            while (expression is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } convert)
                expression = convert.Operand;
            return expression is MemberExpression { Expression: var owner } member && owner == record ? member.Member.Name : null;
        }

        static object Evaluate(Expression expression)
            => expression is ConstantExpression constant ? constant.Value : Expression.Lambda(expression).Compile().DynamicInvoke();
    }
}
