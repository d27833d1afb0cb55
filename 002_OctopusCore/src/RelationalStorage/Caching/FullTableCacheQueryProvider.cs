/*
 * Serves LINQ queries against a table held in memory. Each execution calls the load delegate for
 * the full document list, swaps the query's root constant for an in-memory queryable of those
 * documents, and runs the expression with LINQ to Objects. Queries are composed through
 * CreateQuery into FullTableCacheQueryable instances that share this provider. Execution goes
 * through ExecuteAsync, which builds a ReflectionContinuationRunner closed over the result type.
 * The runner chains a ContinueWith on the load task; its continuation rewrites the expression and
 * calls Execute<T> on the in-memory provider. The synchronous Execute<TResult> reuses that same
 * async path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Query;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class FullTableCacheQueryProvider<TDocument, TKey> : IAsyncQueryProvider where TDocument : class, ICanBeFullTableCached<TKey>
    {
        /// <summary>
        /// Resolved once per closed provider type. Single throws at type initialization unless
        /// exactly one generic method named CreateQuery is found.
        /// </summary>
        static readonly MethodInfo GenericCreateQueryMethod = typeof(FullTableCacheQueryProvider<,>)
            .GetRuntimeMethods()
            .Single(m => m != null && m.Name == nameof(CreateQuery) && m.IsGenericMethod);

        /// <summary>
        /// Invoked on every query execution, not once per provider, so each enumeration fetches the
        /// document list again.
        /// </summary>
        private readonly Func<CancellationToken, Task<IReadOnlyList<TDocument>>> loadDelegate;

        public FullTableCacheQueryProvider(Func<CancellationToken, Task<IReadOnlyList<TDocument>>> loadDelegate)
        {
            this.loadDelegate = loadDelegate;
        }

        public IQueryable CreateQuery(Expression expression)
        {
            // Dispatches to the generic overload through reflection, passing the expression's own
            // Type as the generic type argument.
            return (IQueryable) GenericCreateQueryMethod.MakeGenericMethod(expression.Type)
                .Invoke(this, [expression]);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new FullTableCacheQueryable<TDocument, TKey, TElement>(this, expression);
        }

        public object Execute(Expression expression)
        {
            // Untyped execution is rejected; results are only produced through Execute<TResult> or
            // ExecuteAsync.
            throw new NotSupportedException();
        }

        public TResult Execute<TResult>(Expression expression)
        {
            // Asks ExecuteAsync for Task<TResult> so the same continuation pipeline runs, then
            // hands that task to AsSync to get the TResult.
            return ExecuteAsync<Task<TResult>>(expression, CancellationToken.None).AsSync();
        }

        public TResult ExecuteAsync<TResult>(
            Expression expression,
            CancellationToken cancellationToken = default)
        {
            // Loading starts before the result type is checked, so the delegate is already invoked
            // when UnpackTaskType throws for a non-Task TResult.
            var task = loadDelegate(cancellationToken);

            // For a TResult of Task<IEnumerable<Foo>> this gives IEnumerable<Foo>. The runner type
            // is also closed over TDocument and TKey, because a class nested in a generic class
            // carries the outer class's type parameters.
            var type = UnpackTaskType(typeof(TResult));

            // This runner will unpack the list and set it as a constant to be queried
            // It will also run the passed expression against those results as a queryable
            var runner = (IContinuationRunner) Activator.CreateInstance(typeof(ReflectionContinuationRunner<>).MakeGenericType(typeof(TDocument), typeof(TKey), type), task, expression)!;
            // RunContinuation returns the ContinueWith task, a Task of the unpacked type, which is
            // exactly TResult.
            return (TResult) runner.RunContinuation(cancellationToken);
        }

        static Type UnpackTaskType(Type type)
        {
            // Only a direct Task<T> is accepted; a plain T or any other wrapper raises
            // InvalidOperationException.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return type.GetGenericArguments()[0];
            }

            throw new InvalidOperationException("Result must be Task<T>");
        }

        interface IContinuationRunner
        {
            object RunContinuation(CancellationToken cancellationToken);
        }

        /// <summary>
        /// Replaces every constant whose type is a FullTableCacheQueryable, which is the root its
        /// first constructor plants, with a constant holding the loaded documents as a queryable.
        /// </summary>
        class Rewriter : ExpressionVisitor
        {
            readonly IQueryable<TDocument> replacement;

            public Rewriter(IQueryable<TDocument> replacement)
            {
                this.replacement = replacement;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                if (node.Type.IsGenericType && node.Type.GetGenericTypeDefinition() == typeof(FullTableCacheQueryable<,,>))
                {
                    return Expression.Constant(replacement);
                }

                return node;
            }
        }

        /// <summary>
        /// One instance is created per execution. The type parameter is the T taken from
        /// Task&lt;T&gt;, which lets the continuation delegate and the ContinueWith call be built
        /// with concrete types.
        /// </summary>
        class ReflectionContinuationRunner<TResultType> : IContinuationRunner
        {
            private readonly Task<IReadOnlyList<TDocument>> initialTask;
            private readonly Expression expression;

            public ReflectionContinuationRunner(
                Task<IReadOnlyList<TDocument>> initialTask,
                Expression expression)
            {
                this.initialTask = initialTask;
                this.expression = expression;
            }

            public object RunContinuation(CancellationToken cancellationToken)
            {
                var continueWithMethod = GetContinueWithMethod();

                Delegate continuation = new Func<Task<IReadOnlyList<TDocument>>, TResultType>(Continuation);

                // Acts as initialTask.ContinueWith<TResultType>(continuation, cancellationToken).
                // The returned Task<TResultType> completes after the load finishes and the query
                // has run.
                return continueWithMethod.Invoke(initialTask, [continuation, cancellationToken]);
            }

            static MethodInfo GetContinueWithMethod()
            {
                var taskType = typeof(Task<IReadOnlyList<TDocument>>);

                // Keeps only the ContinueWith overload declared on Task<IReadOnlyList<TDocument>>
                // itself that takes a Func<,> and a CancellationToken. Single throws unless
                // exactly one matches, and the match is then closed over TResultType.
                return taskType.GetRuntimeMethods()
                    .Select(m => new
                    {
                        m,
                        parameters = m.GetParameters()
                    })
                    .Where(a =>
                        a.m.Name == nameof(Task.ContinueWith) &&
                        a.m.DeclaringType == taskType &&
                        a.parameters.Length == 2 &&
                        a.parameters[1].ParameterType == typeof(CancellationToken) &&
                        a.parameters[0].ParameterType.IsGenericType &&
                        a.parameters[0].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                    )
                    .Select(a => a.m)
                    .Single()
                    .MakeGenericMethod(typeof(TResultType));
            }

            TResultType Continuation(Task<IReadOnlyList<TDocument>> task)
            {
                // Runs once the load task has ended. If loading faulted, reading Result throws,
                // and the continuation task faults with it.
                var queryable = task.Result.AsQueryable();

                var provider = new Rewriter(queryable);

                // Both visitors return new trees and leave the stored expression untouched, so the
                // runner keeps no state between the rewrite and execution.
                var transformed = CaseInsensitiveStringComparisonExpressionVisitor.Instance.Visit(provider.Visit(expression));

                return (TResultType) ExecuteQuery(queryable.Provider, transformed);
            }

            static object ExecuteQuery(IQueryProvider provider, Expression exp)
            {
                // Selects IQueryProvider.Execute with one generic parameter and a single
                // Expression argument, closes it over TResultType, and calls it on the in-memory
                // provider. This lets both scalar and sequence results come back with their own
                // type.
                return typeof(IQueryProvider).GetMethod("Execute", 1, [typeof(Expression)])!
                    .MakeGenericMethod(typeof(TResultType))
                    .Invoke(provider, [exp])!;
            }
        }
    }
}
