// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
namespace Nevermore.AST
{
    public enum BinarySqlOperand
    {
        Between
    }

    public enum JoinType
    {
        InnerJoin,
        LeftHashJoin,
        LeftJoin,
        RightJoin,
        FullOuterJoin
    }

    /// <summary>A column of a named table (alias), e.g. for PARTITION BY.</summary>
    public class ColumnFromTable
    {
        public ColumnFromTable(string columnName, string tableAlias)
        {
            ColumnName = columnName;
            TableAlias = tableAlias;
        }

        public string ColumnName { get; }
        public string TableAlias { get; }
        public string GenerateSql() => string.IsNullOrEmpty(TableAlias) ? $"[{ColumnName}]" : $"{TableAlias}.[{ColumnName}]";
    }

    /// <summary>A source of rows with an alias, which a query can join.</summary>
    public interface IAliasedSelectSource
    {
        string Alias { get; }
        string GenerateSql();
    }

    /// <summary>The SELECT statement a query builder will run.</summary>
    public interface ISelectBuilder
    {
        string GenerateSelect();
    }

    internal static class OperandSql
    {
        public static string Of(UnarySqlOperand operand) => operand switch
        {
            UnarySqlOperand.Equal => "=",
            UnarySqlOperand.NotEqual => "<>",
            UnarySqlOperand.GreaterThan => ">",
            UnarySqlOperand.GreaterThanOrEqual => ">=",
            UnarySqlOperand.LessThan => "<",
            UnarySqlOperand.LessThanOrEqual => "<=",
            UnarySqlOperand.Like => "LIKE",
            UnarySqlOperand.NotLike => "NOT LIKE",
            _ => throw new ArgumentOutOfRangeException(nameof(operand))
        };

        public static string Of(JoinType joinType) => joinType switch
        {
            JoinType.InnerJoin => "INNER JOIN",
            JoinType.LeftHashJoin => "LEFT HASH JOIN",
            JoinType.LeftJoin => "LEFT JOIN",
            JoinType.RightJoin => "RIGHT JOIN",
            JoinType.FullOuterJoin => "FULL OUTER JOIN",
            _ => throw new ArgumentOutOfRangeException(nameof(joinType))
        };
    }
}

namespace Nevermore
{
    public enum UnarySqlOperand
    {
        Equal = 0,
        NotEqual = 1,
        GreaterThan = 2,
        GreaterThanOrEqual = 3,
        LessThan = 4,
        LessThanOrEqual = 5,
        Like = 6,
        NotLike = 7
    }

    public enum ArraySqlOperand
    {
        In,
        IsIn = In,
        NotIn
    }

    /// <summary>The operands of Where(field, operand, value); the first ones match UnarySqlOperand.</summary>
    public enum SqlOperand
    {
        Equal = 0,
        NotEqual = 1,
        GreaterThan = 2,
        GreaterThanOrEqual = 3,
        LessThan = 4,
        LessThanOrEqual = 5,
        Like = 6,
        NotLike = 7,
        In = 100,
        NotIn,
        Contains,
        StartsWith,
        EndsWith
    }

    public enum JoinOperand
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,

        /// <summary>
        /// For a condition given on the query to be joined (see JoinExtensions.On): the left field
        /// is table 1's, the query it is joined to, and equals the right field of the joined one.
        /// </summary>
        Table1
    }
}

namespace Nevermore.Joins
{
    /// <summary>A query (or table) used as the right-hand side of a join, under its alias.</summary>
    public class AliasedSelectSource : Nevermore.AST.IAliasedSelectSource
    {
        readonly string sql;

        public AliasedSelectSource(string sql, string alias)
        {
            this.sql = sql;
            Alias = alias;
        }

        public string Alias { get; }
        public string GenerateSql() => $"{sql} {Alias}";
    }
}
