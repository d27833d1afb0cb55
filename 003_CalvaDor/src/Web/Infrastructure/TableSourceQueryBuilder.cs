/*
 * Wraps an inner table-source query builder so that every query it starts goes through three
 * hooks. Table, View and Alias are not applied at once but recorded in builderActions, and each
 * returns this. Every query-building or reading method calls CreateQueryBuilder, which replays
 * those actions on the inner builder in order and turns the result into an IQueryBuilder,
 * optionally with Hint. It then applies the optional pre-query transform and stores the outcome in
 * resultantQueryBuilder before forwarding the call. Methods that return documents pass each one
 * through the post-query action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.AST;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure
{
    class TableSourceQueryBuilder<TDocument> : ITableSourceQueryBuilder<TDocument> where TDocument : class
    {
        readonly ITableSourceQueryBuilder<TDocument> innerQueryBuilder;
        /// <summary>
        /// When absent, the identity is used in its place, so queries pass through unchanged.
        /// </summary>
        readonly Maybe<Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>>> preQueryAction;
        /// <summary>
        /// Invoked on each document read by First, Take, ToList, Stream and ToDictionary. It is not
        /// run by Count or Any, nor on documents read later through a builder that a method such as
        /// Where returns.
        /// </summary>
        readonly Action<TDocument> postQueryAction;
        /// <summary>
        /// Recorded table-shaping steps that are never removed, so each applies to every later
        /// query from this instance: Table("A") then Alias("x") makes every query start from
        /// inner.Table("A").Alias("x").
        /// </summary>
        readonly List<Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>>> builderActions = new List<Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>>>();
        /// <summary>
        /// Set by each CreateQueryBuilder call and read by the three parameter properties, so those
        /// need a query-building call to have run first, and they reflect only the most recent one.
        /// </summary>
        IQueryBuilder<TDocument> resultantQueryBuilder;

        public TableSourceQueryBuilder(ITableSourceQueryBuilder<TDocument> innerQueryBuilder,
            Maybe<Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>>> preQueryAction,
            Action<TDocument> postQueryAction)
        {
            this.innerQueryBuilder = innerQueryBuilder;
            this.preQueryAction = preQueryAction;
            this.postQueryAction = postQueryAction;
        }

        private IQueryBuilder<TDocument> CreateQueryBuilder()
        {
            return CreateQueryBuilderUsingFinalBuilderAction(b => b);
        }
        
        private IQueryBuilder<TDocument> CreateQueryBuilderUsingFinalBuilderAction(Func<ITableSourceQueryBuilder<TDocument>, IQueryBuilder<TDocument>> finalBuilderAction)
        {
            // The pre-query transform runs after the final builder action, so it receives the
            // builder that already carries any Hint.
            return CreateQueryBuilderUsingPreQueryAction(finalBuilderAction, preQueryAction.SelectValueOr(pqa => pqa, b => b));
        }

        private IQueryBuilder<TDocument> CreateQueryBuilderUsingPreQueryAction(Func<ITableSourceQueryBuilder<TDocument>, IQueryBuilder<TDocument>> finalBuilderAction, Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>> customAction)
        {
            var builder = ApplyBuilderAction();

            // The identity final action works because a table-source builder is itself an
            // IQueryBuilder; Hint supplies a different final step.
            var queryBuilder = finalBuilderAction(builder);
            
            // The transform runs before the forwarded call, so for Where the caller's clause is
            // added to whatever the transform returned.
            resultantQueryBuilder = customAction.Invoke(queryBuilder);
            return resultantQueryBuilder;
        }

        ITableSourceQueryBuilder<TDocument> ApplyBuilderAction()
        {
            // Seeds the fold with innerQueryBuilder on each call, so the chain is rebuilt from the
            // start every time rather than kept from an earlier query.
            return builderActions
                .Aggregate(innerQueryBuilder,
                    (b, func) => func.Invoke(b));
        }

        public IQueryBuilder<TDocument> Where(string whereClause)
        {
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

        public IJoinSourceQueryBuilder<TDocument> Join(IAliasedSelectSource source, JoinType joinType, CommandParameterValues parameterValues,
            Parameters parameters, ParameterDefaults parameterDefaults)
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

        /// <summary>
        /// Count and Any return no documents, so the post-query action does not run.
        /// </summary>
        public int Count()
        {
            return CreateQueryBuilder().Count();
        }

        public bool Any()
        {
            return CreateQueryBuilder().Any();
        }

        public TDocument First()
        {
            return ApplyPostQueryAction(CreateQueryBuilder().First());
        }

        public IEnumerable<TDocument> Take(int take)
        {
            return ApplyPostQueryAction(CreateQueryBuilder().Take(take));
        }

        public List<TDocument> ToList(int skip, int take)
        {
            // The total count is discarded; only the requested page is returned.
            var totalResults = 0;
            return ToList(skip, take, out totalResults);
        }

        public List<TDocument> ToList(int skip, int take, out int totalResults)
        {
            // The trailing ToList forces the post-query action onto every document of the page
            // before returning.
            return ApplyPostQueryAction(CreateQueryBuilder().ToList(skip, take, out totalResults)).ToList();
        }

        public List<TDocument> ToList()
        {
            return ApplyPostQueryAction(CreateQueryBuilder().ToList()).ToList();
        }

        public IEnumerable<TDocument> Stream()
        {
            return ApplyPostQueryAction(CreateQueryBuilder().Stream());
        }

        public IDictionary<string, TDocument> ToDictionary(Func<TDocument, string> keySelector)
        {
            return ApplyPostQueryAction(CreateQueryBuilder().ToDictionary(keySelector));
        }

        public ISelectBuilder GetSelectBuilder()
        {
            return CreateQueryBuilder().GetSelectBuilder();
        }

        public string DebugViewRawQuery()
        {
            return CreateQueryBuilder().DebugViewRawQuery();
        }

        public Parameters Parameters => resultantQueryBuilder.Parameters;
        public ParameterDefaults ParameterDefaults => resultantQueryBuilder.ParameterDefaults;
        public CommandParameterValues ParameterValues => resultantQueryBuilder.ParameterValues;

        /// <summary>
        /// Returns this rather than a new builder, so the recorded step also affects any other
        /// holder of this instance.
        /// </summary>
        public ITableSourceQueryBuilder<TDocument> View(string viewName)
        {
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
            // Unlike Table, View and Alias, a hint is not recorded; it applies only to the query
            // built by this call.
            return CreateQueryBuilderUsingFinalBuilderAction(b => b.Hint(tableHint));
        }

        public IAliasedSelectSource AsAliasedSource()
        {
            // With a pre-query transform, the transformed query is wrapped as a subquery so its
            // clauses stay inside the aliased source. Without one, the replayed table builder
            // supplies its own aliased source.
            return preQueryAction.SelectValueOr(pqa => CreateQueryBuilderUsingPreQueryAction(b => b, pqa).Subquery().AsSource(), ApplyBuilderAction().AsAliasedSource());
        }

        private ITableSourceQueryBuilder<TDocument> TableBuilderAction(Func<ITableSourceQueryBuilder<TDocument>, ITableSourceQueryBuilder<TDocument>> func)
        {
            // Appended at the end, so the steps replay in the order they were called.
            builderActions.Add(func);
            return this;
        }

        private TDocument ApplyPostQueryAction(TDocument document)
        {
            // Runs on the single document that First returns, before it goes back to the caller.
            postQueryAction(document);
            return document;
        }

        private IEnumerable<TDocument> ApplyPostQueryAction(IEnumerable<TDocument> documents)
        {
            // Deferred: for Take and Stream the action runs as each document is enumerated, and
            // again on each further enumeration; the ToList callers force it at once.
            return documents.Select(d =>
            {
                postQueryAction(d);
                return d;
            });
        }

        private IDictionary<string, TDocument> ApplyPostQueryAction(IDictionary<string, TDocument> documentsById)
        {
            // Builds a new dictionary with the same keys after running the action on each value,
            // so the caller gets a separate dictionary from the inner result.
            return documentsById.Select(pair =>
            {
                postQueryAction(pair.Value);
                return pair;
            }).ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}
