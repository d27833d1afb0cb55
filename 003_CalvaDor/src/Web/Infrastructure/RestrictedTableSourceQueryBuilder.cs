/*
 * Wraps a table-source query builder so that each query it produces passes through a restriction
 * function before SQL is built, and its results pass through a row predicate after they come back.
 * Table, View and Alias calls are recorded rather than applied. Each query method then builds
 * afresh from the wrapped builder: it replays those calls, converts the result to a query builder
 * (by type, or by hint), and passes it through the pre-query function. Methods that return
 * documents run the predicate over them, while Count, Any and the SQL-shaping methods see only the
 * pre-query restriction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.AST;

namespace CalvaDor.Web.Infrastructure
{
    public class RestrictedTableSourceQueryBuilder<TDocument> : ITableSourceQueryBuilder<TDocument> where TDocument : class
    {
        readonly ITableSourceQueryBuilder<TDocument> innerQueryBuilder;
        /// <summary>
        /// Applied last in CreateQueryBuilder, after the table setup, and its return value is the
        /// builder that callers continue with.
        /// </summary>
        readonly Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>> preQueryAction;
        /// <summary>
        /// Evaluated in memory on each returned document; a false result drops the document from
        /// sequences and dictionaries and turns First's result into null.
        /// </summary>
        readonly Predicate<TDocument> postQueryFilter;
        /// <summary>
        /// Recorded Table, View and Alias calls, replayed in the order they were added each time a
        /// query builder is created.
        /// </summary>
        readonly List<Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>>> builderActions = new List<Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>>>();
        /// <summary>
        /// Turns the table-source builder into a query builder; AsType is the default, and Hint
        /// replaces it with a hinted conversion.
        /// </summary>
        Func<ITableSourceQueryBuilder<TDocument>, IQueryBuilder<TDocument>> finalTableBuilderAction = (b) => b.AsType<TDocument>();

        public RestrictedTableSourceQueryBuilder(ITableSourceQueryBuilder<TDocument> innerQueryBuilder, Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>> preQueryAction, Predicate<TDocument> postQueryFilter)
        {
            this.innerQueryBuilder = innerQueryBuilder;
            this.preQueryAction = preQueryAction;
            this.postQueryFilter = postQueryFilter;
        }

        /// <summary>
        /// Example: after Table("X") then Alias("x"), this starts from the wrapped builder, applies
        /// Table and then Alias, converts through AsType or the hint, and finally calls
        /// preQueryAction. The steps are repeated from the wrapped builder on every call.
        /// </summary>
        IQueryBuilder<TDocument> CreateQueryBuilder()
        {
            // Folds the recorded actions left to right, feeding each action's output into the
            // next; with no recorded actions the wrapped builder is used as is.
            var intermediateBuilder = builderActions.Aggregate<Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>>, ITableSourceQueryBuilder<TDocument>>(innerQueryBuilder, (b, func) => func(b));
            var tableQueryBuilder = finalTableBuilderAction(intermediateBuilder);
            return preQueryAction(tableQueryBuilder);
        }

        // IQueryBuilder implementations:
        public IQueryBuilder<TDocument> Where(string whereClause)
        {
            // Each query-building method hands off to a newly created, already restricted builder;
            // any further chaining happens on that returned builder and does not come back through
            // this wrapper.
            return CreateQueryBuilder().Where(whereClause);
        }

        public IUnaryParameterQueryBuilder<TDocument> WhereParameterised(string fieldName, UnarySqlOperand operand, Parameter parameter)
        {
            return CreateQueryBuilder().WhereParameterised(fieldName, operand, parameter);
        }

        public IBinaryParametersQueryBuilder<TDocument> WhereParameterised(string fieldName, BinarySqlOperand operand, Parameter startValueParameter, Parameter endValueParameter)
        {
            return CreateQueryBuilder().WhereParameterised(fieldName, operand, startValueParameter, endValueParameter);
        }

        public IArrayParametersQueryBuilder<TDocument> WhereParameterised(string fieldName, ArraySqlOperand operand, IEnumerable<Parameter> parameterNames)
        {
            return CreateQueryBuilder().WhereParameterised(fieldName, operand, parameterNames);
        }

        public IOrderedQueryBuilder<TDocument> OrderBy(string fieldName)
        {
            return CreateQueryBuilder().OrderBy(fieldName);
        }

        public IOrderedQueryBuilder<TDocument> OrderByDescending(string fieldName)
        {
            return CreateQueryBuilder().OrderByDescending(fieldName);
        }

        public IQueryBuilder<TDocument> Column(string name)
        {
            return CreateQueryBuilder().Column(name);
        }

        public IQueryBuilder<TDocument> Column(string name, string columnAlias)
        {
            return CreateQueryBuilder().Column(name, columnAlias);
        }

        public IQueryBuilder<TDocument> Column(string name, string columnAlias, string tableAlias)
        {
            return CreateQueryBuilder().Column(name, columnAlias, tableAlias);
        }

        public IQueryBuilder<TDocument> AllColumns()
        {
            return CreateQueryBuilder().AllColumns();
        }

        public IQueryBuilder<TDocument> CalculatedColumn(string expression, string columnAlias)
        {
            return CreateQueryBuilder().CalculatedColumn(expression, columnAlias);
        }

        public IQueryBuilder<TNewRecord> AsType<TNewRecord>() where TNewRecord : class
        {
            return CreateQueryBuilder().AsType<TNewRecord>();
        }

        public IQueryBuilder<TDocument> AddRowNumberColumn(string columnAlias)
        {
            return CreateQueryBuilder().AddRowNumberColumn(columnAlias);
        }

        public IQueryBuilder<TDocument> AddRowNumberColumn(string columnAlias, params string[] partitionByColumns)
        {
            return CreateQueryBuilder().AddRowNumberColumn(columnAlias, partitionByColumns);
        }

        public IQueryBuilder<TDocument> AddRowNumberColumn(string columnAlias, params ColumnFromTable[] partitionByColumns)
        {
            return CreateQueryBuilder().AddRowNumberColumn(columnAlias, partitionByColumns);
        }

        public IQueryBuilder<TDocument> Parameter(Parameter parameter)
        {
            return CreateQueryBuilder().Parameter(parameter);
        }

        public IQueryBuilder<TDocument> ParameterDefault(Parameter parameter, object defaultValue)
        {
            return CreateQueryBuilder().ParameterDefault(parameter, defaultValue);
        }

        public IQueryBuilder<TDocument> Parameter(Parameter parameter, object value)
        {
            return CreateQueryBuilder().Parameter(parameter, value);
        }

        public IJoinSourceQueryBuilder<TDocument> Join(IAliasedSelectSource source, JoinType joinType, CommandParameterValues parameterValues, Parameters parameters, ParameterDefaults parameterDefaults)
        {
            return CreateQueryBuilder().Join(source, joinType, parameterValues, parameters, parameterDefaults);
        }

        public ISubquerySourceBuilder<TDocument> Union(IQueryBuilder<TDocument> queryBuilder)
        {
            return CreateQueryBuilder().Union(queryBuilder);
        }

        public ISubquerySourceBuilder<TDocument> Subquery()
        {
            return CreateQueryBuilder().Subquery();
        }

        public int Count()
        {
            // Count and Any run entirely in SQL, so documents that the in-memory predicate would
            // reject are still counted here.
            return CreateQueryBuilder().Count();
        }

        public bool Any()
        {
            return CreateQueryBuilder().Any();
        }

        public TDocument First()
        {
            // If the predicate rejects the first row, the result is null; later rows are not
            // examined.
            return ApplyPostQueryFilter(CreateQueryBuilder().First());
        }

        public IEnumerable<TDocument> Take(int take)
        {
            // Filtering happens after Take, so fewer than take documents can come back.
            return ApplyPostQueryFilter(CreateQueryBuilder().Take(take));
        }

        public List<TDocument> ToList(int skip, int take)
        {
            return ToList(skip, take, out _);
        }

        public List<TDocument> ToList(int skip, int take, out int totalResults)
        {
            // totalResults comes from the inner query before filtering, so it can exceed the
            // number of documents the predicate lets through.
            return ApplyPostQueryFilter(CreateQueryBuilder().ToList(skip, take, out totalResults)).ToList();
        }

        public List<TDocument> ToList()
        {
            return ApplyPostQueryFilter(CreateQueryBuilder().ToList()).ToList();
        }

        public IEnumerable<TDocument> Stream()
        {
            // The predicate runs lazily as the stream is enumerated, one document at a time.
            return ApplyPostQueryFilter(CreateQueryBuilder().Stream());
        }

        public IDictionary<string, TDocument> ToDictionary(Func<TDocument, string> keySelector)
        {
            return ApplyPostQueryFilter(CreateQueryBuilder().ToDictionary(keySelector));
        }

        public ISelectBuilder GetSelectBuilder()
        {
            return CreateQueryBuilder().GetSelectBuilder();
        }

        public string DebugViewRawQuery()
        {
            return CreateQueryBuilder().DebugViewRawQuery();
        }

        /// <summary>
        /// Each property read builds a new query builder and reads the value from it.
        /// </summary>
        public Parameters Parameters => CreateQueryBuilder().Parameters;
        public ParameterDefaults ParameterDefaults => CreateQueryBuilder().ParameterDefaults;
        public CommandParameterValues ParameterValues => CreateQueryBuilder().ParameterValues;
        
        public ITableSourceQueryBuilder<TDocument> View(string viewName)
        {
            // Table, View and Alias return this wrapper so that further table calls are also
            // recorded and replayed later.
            return TableBuilderAction(b => b.View(viewName));
        }
        
        public ITableSourceQueryBuilder<TDocument> Table(string tableName)
        {
            return TableBuilderAction(b => b.Table(tableName));
        }

        public ITableSourceQueryBuilder<TDocument> Alias(string tableAlias)
        {
            return TableBuilderAction(b => b.Alias(tableAlias));
        }

        public IQueryBuilder<TDocument> Hint(string tableHint)
        {
            // The hint replaces the AsType conversion for every later query from this wrapper; if
            // Hint is called more than once, the last call wins.
            finalTableBuilderAction = (ITableSourceQueryBuilder<TDocument> b) => b.Hint(tableHint);

            return CreateQueryBuilder();
        }

        public IAliasedSelectSource AsAliasedSource()
        {
            // The source is built from the restricted builder, so joins against it carry the
            // pre-query restriction but not the in-memory predicate.
            return CreateQueryBuilder().Subquery().AsSource();
        }

        ITableSourceQueryBuilder<TDocument> TableBuilderAction(Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>> func)
        {
            builderActions.Add(func);

            return this;
        }

        TDocument ApplyPostQueryFilter(TDocument document)
        {
            // For a class type, default is null, so a rejected document becomes null.
            return postQueryFilter(document) ? document : default(TDocument);
        }

        IEnumerable<TDocument> ApplyPostQueryFilter(IEnumerable<TDocument> documents)
        {
            // Deferred: the predicate runs only when the caller enumerates, and again on each
            // enumeration.
            return documents.Where(d => postQueryFilter(d));
        }

        IDictionary<string, TDocument> ApplyPostQueryFilter(IDictionary<string, TDocument> documentsById)
        {
            // Builds a new dictionary that keeps the original keys but holds only the entries
            // whose values pass the predicate.
            return documentsById
                .Where(pair => postQueryFilter(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}
