/*
 * Reflection reaches a column's private `_table` field, then that table's private
 * `_selectExpression` field, to return the select expression owning the column.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes
{
    public static class ColumnExpressionHelpers
    {
        public static SelectExpression SelectExpression(ColumnExpression instance)
        {
            object table = instance.GetType().GetField("_table", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(instance);
            // Either missing field or null value yields null through the null-conditional chain.
            return (SelectExpression)(table?.GetType().GetField("_selectExpression", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(table));
        }
    }
}
