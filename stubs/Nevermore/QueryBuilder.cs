// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using Nevermore.AST;
using Nevermore.Joins;

namespace Nevermore
{
    /// <summary>What a query builder needs from its transaction to run.</summary>
    internal interface IQueryRunner
    {
        IEnumerable<TRecord> ExecuteReader<TRecord>(string query, CommandParameterValues args, int? commandTimeoutSeconds = null);
        TResult ExecuteScalar<TResult>(string query, CommandParameterValues args = null, int? commandTimeoutSeconds = null);
        int ExecuteNonQuery(string query, CommandParameterValues args = null, int? commandTimeoutSeconds = null);
        string TableNameFor(Type type);
    }

    /// <summary>
    /// Builds one SELECT: a source (table, view or subquery), joins, conditions, columns and order,
    /// with its parameter values; runs it through the transaction that made it.
    /// </summary>
    internal class QueryBuilder<TRecord> : ITableSourceQueryBuilder<TRecord>, IOrderedQueryBuilder<TRecord>, IJoinSourceQueryBuilder<TRecord>,
        ISubquerySourceBuilder<TRecord>, IUnaryParameterQueryBuilder<TRecord>, IBinaryParametersQueryBuilder<TRecord>, IArrayParametersQueryBuilder<TRecord>, ISelectBuilder
        where TRecord : class
    {
        readonly IQueryRunner runner;
        string source;
        bool sourceIsSubquery;
        string alias;
        string hint;
        readonly List<string> joins = new();
        readonly List<string> pendingJoinConditions = new();
        string pendingJoin;
        readonly List<string> wheres = new();
        readonly List<string> orderBys = new();
        readonly List<string> columns = new();
        int aliasCounter;
        List<Parameter> lastParameters = new();

        public QueryBuilder(IQueryRunner runner, string tableName)
        {
            this.runner = runner;
            source = $"[dbo].[{tableName}]";
        }

        QueryBuilder(IQueryRunner runner, string subquerySql, CommandParameterValues values, Parameters parameters, ParameterDefaults defaults, int aliasCounter)
        {
            this.runner = runner;
            source = "(" + subquerySql + ")";
            sourceIsSubquery = true;
            ParameterValues.AddRange(values);
            Parameters.AddRange(parameters);
            foreach (var pair in defaults) ParameterDefaults[pair.Key] = pair.Value;
            this.aliasCounter = aliasCounter;
            alias = NextAlias();
        }

        public Parameters Parameters { get; } = new();
        public ParameterDefaults ParameterDefaults { get; } = new();
        public CommandParameterValues ParameterValues { get; } = new();

        static int aliasSeed;

        // unique across builders, so a joined subquery never takes the alias of the query it joins
        string NextAlias() => "ALIAS_GENERATED_" + Interlocked.Increment(ref aliasSeed);

        string MainAlias => alias ??= NextAlias();

        public ITableSourceQueryBuilder<TRecord> View(string viewName)
        {
            source = $"[dbo].[{viewName}]";
            return this;
        }

        public ITableSourceQueryBuilder<TRecord> Table(string tableName)
        {
            source = $"[dbo].[{tableName}]";
            return this;
        }

        public ITableSourceQueryBuilder<TRecord> Alias(string tableAlias)
        {
            alias = tableAlias;
            return this;
        }

        ISubquerySourceBuilder<TRecord> ISubquerySourceBuilder<TRecord>.Alias(string subqueryAlias)
        {
            alias = subqueryAlias;
            return this;
        }

        public IQueryBuilder<TRecord> Hint(string tableHint)
        {
            hint = tableHint;
            return this;
        }

        public IAliasedSelectSource AsAliasedSource() => sourceIsSubquery || HasQueryParts
            ? AsSource()
            : new AliasedSelectSource(source + (string.IsNullOrEmpty(hint) ? "" : " " + hint), MainAlias);

        public IAliasedSelectSource AsSource() => new AliasedSelectSource("(" + GenerateSelect() + ")", NextAlias());

        bool HasQueryParts => wheres.Count > 0 || joins.Count > 0 || pendingJoin != null || columns.Count > 0 || orderBys.Count > 0;

        public IQueryBuilder<TRecord> Where(string whereClause)
        {
            if (!string.IsNullOrWhiteSpace(whereClause))
                wheres.Add(whereClause);
            return this;
        }

        public IUnaryParameterQueryBuilder<TRecord> WhereParameterised(string fieldName, UnarySqlOperand operand, Parameter parameter)
        {
            Parameter(parameter);
            lastParameters = new List<Parameter> { parameter };
            wheres.Add($"{Field(fieldName)} {OperandSql.Of(operand)} @{parameter.Name}");
            return this;
        }

        public IBinaryParametersQueryBuilder<TRecord> WhereParameterised(string fieldName, BinarySqlOperand operand, Parameter startValueParameter, Parameter endValueParameter)
        {
            Parameter(startValueParameter);
            Parameter(endValueParameter);
            lastParameters = new List<Parameter> { startValueParameter, endValueParameter };
            wheres.Add($"{Field(fieldName)} BETWEEN @{startValueParameter.Name} AND @{endValueParameter.Name}");
            return this;
        }

        public IArrayParametersQueryBuilder<TRecord> WhereParameterised(string fieldName, ArraySqlOperand operand, IEnumerable<Parameter> parameterNames)
        {
            var parameters = parameterNames.ToList();
            parameters.ForEach(p => Parameter(p));
            lastParameters = parameters;
            var list = parameters.Count == 0 ? "(SELECT 1 WHERE 1 = 0)" : "(" + string.Join(", ", parameters.Select(p => "@" + p.Name)) + ")";
            wheres.Add($"{Field(fieldName)} {(operand == ArraySqlOperand.NotIn ? "NOT IN" : "IN")} {list}");
            return this;
        }

        public IQueryBuilder<TRecord> ParameterValue(object value)
        {
            ParameterValues[lastParameters[0].Name] = value;
            return this;
        }

        IQueryBuilder<TRecord> IBinaryParametersQueryBuilder<TRecord>.ParameterValues(object startValue, object endValue)
        {
            ParameterValues[lastParameters[0].Name] = startValue;
            ParameterValues[lastParameters[1].Name] = endValue;
            return this;
        }

        IQueryBuilder<TRecord> IArrayParametersQueryBuilder<TRecord>.ParameterValues(IEnumerable<object> values)
        {
            var list = values.ToList();
            for (var i = 0; i < lastParameters.Count && i < list.Count; i++)
                ParameterValues[lastParameters[i].Name] = list[i];
            return this;
        }

        static string Field(string fieldName) => fieldName.Contains('[') || fieldName.Contains('.') ? fieldName : $"[{fieldName}]";

        public IOrderedQueryBuilder<TRecord> OrderBy(string fieldName)
        {
            orderBys.Add(Field(fieldName));
            return this;
        }

        public IOrderedQueryBuilder<TRecord> OrderByDescending(string fieldName)
        {
            orderBys.Add(Field(fieldName) + " DESC");
            return this;
        }

        public IOrderedQueryBuilder<TRecord> ThenBy(string fieldName) => OrderBy(fieldName);

        public IOrderedQueryBuilder<TRecord> ThenByDescending(string fieldName) => OrderByDescending(fieldName);

        public IQueryBuilder<TRecord> Column(string name)
        {
            columns.Add(Field(name));
            return this;
        }

        public IQueryBuilder<TRecord> Column(string name, string columnAlias)
        {
            columns.Add($"{Field(name)} AS [{columnAlias}]");
            return this;
        }

        public IQueryBuilder<TRecord> Column(string name, string columnAlias, string tableAlias)
        {
            columns.Add($"{tableAlias}.{Field(name)} AS [{columnAlias}]");
            return this;
        }

        public IQueryBuilder<TRecord> AllColumns()
        {
            columns.Add(joins.Count > 0 || pendingJoin != null ? MainAlias + ".*" : "*");
            return this;
        }

        public IQueryBuilder<TRecord> CalculatedColumn(string expression, string columnAlias)
        {
            columns.Add($"{expression} AS [{columnAlias}]");
            return this;
        }

        public IQueryBuilder<TRecord> AddRowNumberColumn(string columnAlias) => AddRowNumberColumn(columnAlias, new string[0]);

        public IQueryBuilder<TRecord> AddRowNumberColumn(string columnAlias, params string[] partitionByColumns)
            => AddRowNumber(columnAlias, partitionByColumns.Select(Field));

        public IQueryBuilder<TRecord> AddRowNumberColumn(string columnAlias, params ColumnFromTable[] partitionByColumns)
            => AddRowNumber(columnAlias, partitionByColumns.Select(c => c.GenerateSql()));

        IQueryBuilder<TRecord> AddRowNumber(string columnAlias, IEnumerable<string> partitionBy)
        {
            if (columns.Count == 0) AllColumns();
            var partition = partitionBy.ToList();
            var over = (partition.Count > 0 ? "PARTITION BY " + string.Join(", ", partition) + " " : "") + "ORDER BY " + OrderByClause();
            columns.Add($"ROW_NUMBER() OVER ({over}) AS [{columnAlias}]");
            return this;
        }

        public IQueryBuilder<TNewRecord> AsType<TNewRecord>() where TNewRecord : class
        {
            var copy = new QueryBuilder<TNewRecord>(runner, source.Trim('(', ')'), ParameterValues, Parameters, ParameterDefaults, aliasCounter);
            copy.source = source;
            copy.sourceIsSubquery = sourceIsSubquery;
            copy.alias = alias;
            copy.hint = hint;
            copy.joins.AddRange(joins);
            copy.pendingJoin = pendingJoin;
            copy.pendingJoinConditions.AddRange(pendingJoinConditions);
            copy.wheres.AddRange(wheres);
            copy.orderBys.AddRange(orderBys);
            copy.columns.AddRange(columns);
            return copy;
        }

        public IQueryBuilder<TRecord> Parameter(Parameter parameter)
        {
            if (Parameters.All(p => !p.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase)))
                Parameters.Add(parameter);
            return this;
        }

        public IQueryBuilder<TRecord> ParameterDefault(Parameter parameter, object defaultValue)
        {
            Parameter(parameter);
            ParameterDefaults[parameter.Name] = defaultValue;
            return this;
        }

        public IQueryBuilder<TRecord> Parameter(Parameter parameter, object value)
        {
            Parameter(parameter);
            ParameterValues[parameter.Name] = value;
            return this;
        }

        public IJoinSourceQueryBuilder<TRecord> Join(IAliasedSelectSource source, JoinType joinType, CommandParameterValues parameterValues, Parameters parameters, ParameterDefaults parameterDefaults)
        {
            CloseJoin();
            _ = MainAlias;
            pendingJoin = $"{OperandSql.Of(joinType)} {source.GenerateSql()}";
            pendingJoinAlias = source.Alias;
            if (parameterValues != null) ParameterValues.AddRange(parameterValues);
            if (parameters != null) parameters.ForEach(p => Parameter(p));
            if (parameterDefaults != null)
                foreach (var pair in parameterDefaults) ParameterDefaults[pair.Key] = pair.Value;
            return this;
        }

        string pendingJoinAlias;
        string leftAliasOfPendingJoin => MainAlias;

        public IJoinSourceQueryBuilder<TRecord> On(string leftField, JoinOperand operand, string rightField)
        {
            var op = operand switch
            {
                JoinOperand.Equal or JoinOperand.Table1 => "=",
                JoinOperand.NotEqual => "<>",
                JoinOperand.GreaterThan => ">",
                JoinOperand.GreaterThanOrEqual => ">=",
                JoinOperand.LessThan => "<",
                JoinOperand.LessThanOrEqual => "<=",
                _ => "="
            };
            pendingJoinConditions.Add($"{leftAliasOfPendingJoin}.{Field(leftField)} {op} {pendingJoinAlias}.{Field(rightField)}");
            return this;
        }

        void CloseJoin()
        {
            if (pendingJoin == null) return;
            joins.Add(pendingJoin + " ON " + (pendingJoinConditions.Count == 0 ? "1 = 1" : string.Join(" AND ", pendingJoinConditions)));
            pendingJoin = null;
            pendingJoinConditions.Clear();
        }

        public ISubquerySourceBuilder<TRecord> Union(IQueryBuilder<TRecord> queryBuilder)
        {
            var values = new CommandParameterValues(ParameterValues, queryBuilder.ParameterValues);
            var parameters = new Parameters(Parameters.Concat(queryBuilder.Parameters));
            var defaults = new ParameterDefaults();
            foreach (var pair in ParameterDefaults.Concat(queryBuilder.ParameterDefaults)) defaults[pair.Key] = pair.Value;
            return new QueryBuilder<TRecord>(runner, GenerateSelect() + " UNION " + queryBuilder.GetSelectBuilder().GenerateSelect(), values, parameters, defaults, aliasCounter + 10);
        }

        public ISubquerySourceBuilder<TRecord> Subquery()
            => new QueryBuilder<TRecord>(runner, GenerateSelect(), ParameterValues, Parameters, ParameterDefaults, aliasCounter);

        public ISelectBuilder GetSelectBuilder() => this;

        string FromClause()
        {
            CloseJoin();
            var from = source;
            if (joins.Count > 0 || alias != null || sourceIsSubquery) from += " " + MainAlias;
            if (!string.IsNullOrEmpty(hint)) from += " " + hint;
            if (joins.Count > 0) from += " " + string.Join(" ", joins);
            return from;
        }

        string WhereClause() => wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", wheres.Select(w => wheres.Count == 1 ? w : "(" + w + ")"));

        string OrderByClause() => orderBys.Count > 0 ? string.Join(", ", orderBys) : joins.Count > 0 || pendingJoin != null ? MainAlias + ".[Id]" : "[Id]";

        string ColumnList() => columns.Count > 0 ? string.Join(", ", columns) : joins.Count > 0 || pendingJoin != null ? MainAlias + ".*" : "*";

        public string GenerateSelect()
        {
            var from = FromClause();
            // Without an OrderBy call, the SELECT built here has no ORDER BY clause, unlike
            // Nevermore, which orders a plain query by [Id] by default; in this stub only Take,
            // the paged ToList and the row-number columns fall back to [Id] through OrderByClause.
            var order = orderBys.Count > 0 ? " ORDER BY " + OrderByClause() : "";
            return $"SELECT {ColumnList()} FROM {from}{WhereClause()}{order}";
        }

        string SelectWithoutOrder(string columnList, string top = "")
            => $"SELECT {top}{columnList} FROM {FromClause()}{WhereClause()}";

        CommandParameterValues Arguments()
        {
            var args = new CommandParameterValues(ParameterValues);
            foreach (var pair in ParameterDefaults)
                if (!args.ContainsKey(pair.Key)) args[pair.Key] = pair.Value;
            foreach (var parameter in Parameters)
                if (!args.ContainsKey(parameter.Name)) args[parameter.Name] = null;
            return args;
        }

        public int Count()
            => runner.ExecuteScalar<int>($"SELECT COUNT(*) FROM ({SelectWithoutOrder(ColumnList())}) q", Arguments());

        public bool Any()
            => runner.ExecuteScalar<int>($"IF EXISTS({SelectWithoutOrder("1")}) SELECT 1 ELSE SELECT 0", Arguments()) == 1;

        public TRecord First() => Take(1).FirstOrDefault();

        public IEnumerable<TRecord> Take(int take)
            => runner.ExecuteReader<TRecord>($"{SelectWithoutOrder(ColumnList(), $"TOP {take} ")} ORDER BY {OrderByClause()}", Arguments());

        public List<TRecord> ToList(int skip, int take)
        {
            var numbered = SelectWithoutOrder($"{ColumnList()}, ROW_NUMBER() OVER (ORDER BY {OrderByClause()}) AS [RowNum]");
            var sql = $"SELECT * FROM ({numbered}) q WHERE q.[RowNum] > @_minrow AND q.[RowNum] <= @_maxrow ORDER BY q.[RowNum]";
            var args = Arguments();
            args["_minrow"] = skip;
            args["_maxrow"] = skip + take;
            return runner.ExecuteReader<TRecord>(sql, args).ToList();
        }

        public List<TRecord> ToList(int skip, int take, out int totalResults)
        {
            totalResults = Count();
            return ToList(skip, take);
        }

        public List<TRecord> ToList() => Stream().ToList();

        public IEnumerable<TRecord> Stream() => runner.ExecuteReader<TRecord>(GenerateSelect(), Arguments());

        public IDictionary<string, TRecord> ToDictionary(Func<TRecord, string> keySelector)
            => Stream().ToDictionary(keySelector, StringComparer.OrdinalIgnoreCase);

        public string DebugViewRawQuery()
        {
            var text = GenerateSelect();
            var values = string.Join(Environment.NewLine, Arguments().Select(p => $"@{p.Key} = {p.Value ?? "NULL"}"));
            return values.Length == 0 ? text : text + Environment.NewLine + values;
        }
    }

    /// <summary>DELETE FROM a document's table with the conditions given.</summary>
    internal class DeleteQueryBuilder<TRecord> : IDeleteQueryBuilder<TRecord> where TRecord : class
    {
        readonly IQueryRunner runner;
        readonly string tableName;
        readonly List<string> wheres = new();
        readonly CommandParameterValues values = new();

        public DeleteQueryBuilder(IQueryRunner runner, string tableName)
        {
            this.runner = runner;
            this.tableName = tableName;
        }

        public IDeleteQueryBuilder<TRecord> Where(string whereClause)
        {
            if (!string.IsNullOrWhiteSpace(whereClause)) wheres.Add(whereClause);
            return this;
        }

        public IDeleteQueryBuilder<TRecord> Parameter(string name, object value)
        {
            values[name.TrimStart('@')] = value;
            return this;
        }

        public void Delete(int? commandTimeoutSeconds = null)
        {
            var where = wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", wheres.Select(w => "(" + w + ")"));
            runner.ExecuteNonQuery($"DELETE FROM [dbo].[{tableName}]{where}", values, commandTimeoutSeconds);
        }
    }

    public static class JoinExtensions
    {
        /// <summary>Join conditions given on a query before it is joined, kept until InnerJoin takes it.</summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, List<(string leftField, JoinOperand operand, string rightField)>> conditionsForJoining = new();

        /// <summary>
        /// Gives the join condition on the query to be joined: <c>a.InnerJoin(b.On("OwnerId", JoinOperand.Table1, "Id"))</c>
        /// joins b on a's OwnerId = b's Id. The left field is always table 1's (the query joined to).
        /// </summary>
        public static ISubquerySourceBuilder<TRecord> On<TRecord>(this ITableSourceQueryBuilder<TRecord> query, string leftField, JoinOperand operand, string rightField)
            where TRecord : class
        {
            var source = query.Subquery();
            lock (conditionsForJoining)
                conditionsForJoining.GetOrCreateValue(source).Add((leftField, operand, rightField));
            return source;
        }

        /// <summary>Joins another query, whose parameters (and any join condition given on it) come along.</summary>
        public static IJoinSourceQueryBuilder<TRecord> InnerJoin<TRecord, TOther>(this IQueryBuilder<TRecord> query, IQueryBuilder<TOther> other)
            where TRecord : class where TOther : class
        {
            var source = other is ISubquerySourceBuilder<TOther> subquery ? subquery.AsSource() : other.Subquery().AsSource();
            var join = query.Join(source, JoinType.InnerJoin, other.ParameterValues, other.Parameters, other.ParameterDefaults);
            List<(string leftField, JoinOperand operand, string rightField)> conditions;
            lock (conditionsForJoining)
                conditions = conditionsForJoining.TryGetValue(other, out var given) ? given.ToList() : new();
            foreach (var (leftField, operand, rightField) in conditions)
                join = join.On(leftField, operand, rightField);
            return join;
        }

        public static IJoinSourceQueryBuilder<TRecord> InnerJoin<TRecord>(this IQueryBuilder<TRecord> query, IAliasedSelectSource source)
            where TRecord : class
            => query.Join(source, JoinType.InnerJoin, new CommandParameterValues(), new Parameters(), new ParameterDefaults());
    }
}
