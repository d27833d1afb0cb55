using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// Runs given SQL in place of the table a query reads, keeping every operator composed on the
/// query (such as the access filter Query&lt;T&gt;() appends). The values of the parameters object
/// are passed as parameters; ":name" markers in the SQL name them.
/// </summary>
public static class SqlWhereQueryExtensionMethods
{
    public static SqlWhereQuery<TResult> Where<TDocument, TResult>(this IQueryable<TDocument> query, object parameters, string sql, Expression<Func<TDocument, TResult>> mapper)
        where TDocument : class
    {
        var arguments = parameters.GetType().GetProperties()
            .Select(p => (object)new SqlParameter(p.Name, p.GetValue(parameters) ?? DBNull.Value))
            .ToArray();
        var names = parameters.GetType().GetProperties().Select(p => p.Name).ToHashSet();
        // The provider names parameters with '@'; only markers naming a given value are rewritten.
        var providerSql = Regex.Replace(sql, @"(?<![:\w]):(\w+)", m => names.Contains(m.Groups[1].Value) ? "@" + m.Groups[1].Value : m.Value);

        var expression = new RootReplacer(providerSql, arguments).Visit(query.Expression);
        return new SqlWhereQuery<TResult>(query.Provider.CreateQuery<TDocument>(expression).Select(mapper));
    }

    sealed class RootReplacer(string sql, object[] arguments) : ExpressionVisitor
    {
        public override Expression? Visit(Expression? node)
        {
            switch (node)
            {
                case FromSqlQueryRootExpression:
                    throw new NotSupportedException("The query already reads from SQL");
                case EntityQueryRootExpression root:
                    return new FromSqlQueryRootExpression(root.EntityType, sql, Expression.Constant(arguments));
                // Only the chain of sources is followed, so tables read inside filters stay as they are.
                case MethodCallExpression call when call.Arguments.Count > 0:
                    var source = Visit(call.Arguments[0])!;
                    return call.Update(call.Object, new[] { source }.Concat(call.Arguments.Skip(1)));
                default:
                    throw new NotSupportedException($"A query rooted in {node?.GetType().Name} cannot read from SQL");
            }
        }
    }
}

/// <summary>
/// A query that reads from given SQL; its rows are reached through ApplyChecks, which keeps the
/// access checks the source query carries.
/// </summary>
public sealed class SqlWhereQuery<TResult>(IQueryable<TResult> checkedQuery)
{
    public IQueryable<TResult> ApplyChecks() => checkedQuery;
}
