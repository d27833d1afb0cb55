// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Text;
using Nevermore.AST;

namespace Nevermore
{
    /// <summary>A named parameter declared by a query.</summary>
    public class Parameter
    {
        public Parameter(string name)
        {
            Name = name.TrimStart('@');
        }

        public string Name { get; }
        public override string ToString() => "@" + Name;
    }

    public class Parameters : List<Parameter>
    {
        public Parameters()
        {
        }

        public Parameters(IEnumerable<Parameter> parameters) : base(parameters)
        {
        }
    }

    /// <summary>Values used for declared parameters that were given none.</summary>
    public class ParameterDefaults : Dictionary<string, object>
    {
        public ParameterDefaults() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>Builds nested AND/OR groups of SQL conditions.</summary>
    public class ConditionBuilder
    {
        class Group
        {
            public Group(string joiner) => Joiner = joiner;
            public string Joiner { get; }
            public List<string> Parts { get; } = new();
        }

        readonly Stack<Group> open = new();
        readonly List<string> done = new();

        public ConditionBuilder PushAnd()
        {
            open.Push(new Group(" AND "));
            return this;
        }

        public ConditionBuilder PushOr()
        {
            open.Push(new Group(" OR "));
            return this;
        }

        public ConditionBuilder Condition(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition)) return this;
            if (open.Count == 0) done.Add(condition);
            else open.Peek().Parts.Add(condition);
            return this;
        }

        /// <summary>Closes the innermost group; an empty group adds nothing.</summary>
        public ConditionBuilder Pop()
        {
            var group = open.Pop();
            var text = group.Parts.Count switch
            {
                0 => null,
                1 => group.Parts[0],
                _ => "(" + string.Join(group.Joiner, group.Parts.Select(p => "(" + p + ")")) + ")"
            };
            if (text != null) Condition(text);
            return this;
        }

        public override string ToString() => string.Join(" AND ", done);
    }

    public interface IQueryBuilder<TRecord> where TRecord : class
    {
        IQueryBuilder<TRecord> Where(string whereClause);
        IUnaryParameterQueryBuilder<TRecord> WhereParameterised(string fieldName, UnarySqlOperand operand, Parameter parameter);
        IBinaryParametersQueryBuilder<TRecord> WhereParameterised(string fieldName, BinarySqlOperand operand, Parameter startValueParameter, Parameter endValueParameter);
        IArrayParametersQueryBuilder<TRecord> WhereParameterised(string fieldName, ArraySqlOperand operand, IEnumerable<Parameter> parameterNames);
        IOrderedQueryBuilder<TRecord> OrderBy(string fieldName);
        IOrderedQueryBuilder<TRecord> OrderByDescending(string fieldName);
        IQueryBuilder<TRecord> Column(string name);
        IQueryBuilder<TRecord> Column(string name, string columnAlias);
        IQueryBuilder<TRecord> Column(string name, string columnAlias, string tableAlias);
        IQueryBuilder<TRecord> AllColumns();
        IQueryBuilder<TRecord> CalculatedColumn(string expression, string columnAlias);
        IQueryBuilder<TNewRecord> AsType<TNewRecord>() where TNewRecord : class;
        IQueryBuilder<TRecord> AddRowNumberColumn(string columnAlias);
        IQueryBuilder<TRecord> AddRowNumberColumn(string columnAlias, params string[] partitionByColumns);
        IQueryBuilder<TRecord> AddRowNumberColumn(string columnAlias, params ColumnFromTable[] partitionByColumns);
        IQueryBuilder<TRecord> Parameter(Parameter parameter);
        IQueryBuilder<TRecord> ParameterDefault(Parameter parameter, object defaultValue);
        IQueryBuilder<TRecord> Parameter(Parameter parameter, object value);

        /// <summary>Gives the named parameter ("name" or "@name") its value.</summary>
        IQueryBuilder<TRecord> Parameter(string name, object value) => Parameter(new Parameter(name), value);

        /// <summary>A LIKE parameter matching the value anywhere: "%value%".</summary>
        IQueryBuilder<TRecord> LikeParameter(string name, object value)
            => Parameter(name, "%" + QueryBuilderExtensions.EscapeLike(value?.ToString()) + "%");

        /// <summary>A LIKE parameter matching one id of a pipe-delimited column: "%|value|%".</summary>
        IQueryBuilder<TRecord> LikePipedParameter(string name, object value)
            => Parameter(name, "%|" + QueryBuilderExtensions.EscapeLike(value?.ToString()) + "|%");
        IJoinSourceQueryBuilder<TRecord> Join(IAliasedSelectSource source, JoinType joinType, CommandParameterValues parameterValues, Parameters parameters, ParameterDefaults parameterDefaults);
        ISubquerySourceBuilder<TRecord> Union(IQueryBuilder<TRecord> queryBuilder);
        ISubquerySourceBuilder<TRecord> Subquery();
        int Count();
        bool Any();
        TRecord First();
        IEnumerable<TRecord> Take(int take);
        List<TRecord> ToList(int skip, int take);
        List<TRecord> ToList(int skip, int take, out int totalResults);
        List<TRecord> ToList();
        IEnumerable<TRecord> Stream();
        IDictionary<string, TRecord> ToDictionary(Func<TRecord, string> keySelector);
        ISelectBuilder GetSelectBuilder();
        string DebugViewRawQuery();
        Parameters Parameters { get; }
        ParameterDefaults ParameterDefaults { get; }
        CommandParameterValues ParameterValues { get; }
    }

    public interface IOrderedQueryBuilder<TRecord> : IQueryBuilder<TRecord> where TRecord : class
    {
        IOrderedQueryBuilder<TRecord> ThenBy(string fieldName);
        IOrderedQueryBuilder<TRecord> ThenByDescending(string fieldName);
    }

    public interface IUnaryParameterQueryBuilder<TRecord> where TRecord : class
    {
        IQueryBuilder<TRecord> ParameterValue(object value);
    }

    public interface IBinaryParametersQueryBuilder<TRecord> where TRecord : class
    {
        IQueryBuilder<TRecord> ParameterValues(object startValue, object endValue);
    }

    public interface IArrayParametersQueryBuilder<TRecord> where TRecord : class
    {
        IQueryBuilder<TRecord> ParameterValues(IEnumerable<object> values);
    }

    public interface ITableSourceQueryBuilder<TRecord> : IQueryBuilder<TRecord> where TRecord : class
    {
        ITableSourceQueryBuilder<TRecord> View(string viewName);
        ITableSourceQueryBuilder<TRecord> Table(string tableName);
        ITableSourceQueryBuilder<TRecord> Alias(string tableAlias);
        IQueryBuilder<TRecord> Hint(string tableHint);
        IAliasedSelectSource AsAliasedSource();
    }

    public interface ISubquerySourceBuilder<TRecord> : IQueryBuilder<TRecord> where TRecord : class
    {
        ISubquerySourceBuilder<TRecord> Alias(string subqueryAlias);
        IAliasedSelectSource AsSource();
    }

    public interface IJoinSourceQueryBuilder<TRecord> : IQueryBuilder<TRecord> where TRecord : class
    {
        IJoinSourceQueryBuilder<TRecord> On(string leftField, JoinOperand operand, string rightField);
    }

    public interface IDeleteQueryBuilder<TRecord> where TRecord : class
    {
        IDeleteQueryBuilder<TRecord> Where(string whereClause);
        IDeleteQueryBuilder<TRecord> Parameter(string name, object value);
        void Delete(int? commandTimeoutSeconds = null);
    }

    /// <summary>The parameter and condition helpers the program writes its queries with.</summary>
    public static class QueryBuilderExtensions
    {
        // Parameter(name, value), LikeParameter and LikePipedParameter are members of IQueryBuilder itself
        // (the program calls them without importing this namespace).

        public static IQueryBuilder<TRecord> Where<TRecord>(this IQueryBuilder<TRecord> query, string fieldName, UnarySqlOperand operand, object value) where TRecord : class
            => query.WhereParameterised(fieldName, operand, new Parameter(QueryBuilderHelpers.ParameterNameFor(query, fieldName))).ParameterValue(value);

        public static IQueryBuilder<TRecord> Where<TRecord>(this IQueryBuilder<TRecord> query, string fieldName, BinarySqlOperand operand, object startValue, object endValue) where TRecord : class
        {
            var name = QueryBuilderHelpers.ParameterNameFor(query, fieldName);
            return query.WhereParameterised(fieldName, operand, new Parameter(name + "Start"), new Parameter(name + "End")).ParameterValues(startValue, endValue);
        }

        public static IQueryBuilder<TRecord> Where<TRecord>(this IQueryBuilder<TRecord> query, string fieldName, ArraySqlOperand operand, System.Collections.IEnumerable values) where TRecord : class
        {
            var list = values.Cast<object>().ToList();
            var name = QueryBuilderHelpers.ParameterNameFor(query, fieldName);
            var parameters = list.Select((_, i) => new Parameter($"{name}{i}")).ToList();
            return query.WhereParameterised(fieldName, operand, parameters).ParameterValues(list);
        }

        public static IQueryBuilder<TRecord> Where<TRecord>(this IQueryBuilder<TRecord> query, string fieldName, SqlOperand operand, object value) where TRecord : class
        {
            switch (operand)
            {
                case SqlOperand.In:
                case SqlOperand.NotIn:
                    var values = DatabaseListValues(value);
                    return query.Where(fieldName, operand == SqlOperand.In ? ArraySqlOperand.In : ArraySqlOperand.NotIn, values);
                case SqlOperand.Contains:
                    return query.Where(fieldName, UnarySqlOperand.Like, "%" + EscapeLike(value?.ToString()) + "%");
                case SqlOperand.StartsWith:
                    return query.Where(fieldName, UnarySqlOperand.Like, EscapeLike(value?.ToString()) + "%");
                case SqlOperand.EndsWith:
                    return query.Where(fieldName, UnarySqlOperand.Like, "%" + EscapeLike(value?.ToString()));
                default:
                    return query.Where(fieldName, (UnarySqlOperand)(int)operand, value);
            }
        }

        static System.Collections.IEnumerable DatabaseListValues(object value)
            => value is System.Collections.IEnumerable e and not string ? e : new[] { value };

        internal static string EscapeLike(string value)
            => (value ?? "").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
    }

    internal static class QueryBuilderHelpers
    {
        public static string ParameterNameFor<TRecord>(IQueryBuilder<TRecord> query, string fieldName) where TRecord : class
        {
            var baseName = new string(fieldName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (baseName.Length == 0) baseName = "p";
            var name = baseName;
            var values = query.ParameterValues;
            var i = 1;
            // a name no value of the query starts with, so that list items (name0, name1 ...) stay apart too
            while (values.Keys.Any(k => k.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                name = baseName + "_" + i++ + "_";
            return name;
        }
    }
}
