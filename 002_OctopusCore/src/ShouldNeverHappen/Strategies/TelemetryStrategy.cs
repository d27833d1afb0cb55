/*
 * Reports each this-should-never-happen event as one performance telemetry record whose dimensions
 * are the date, the message and a condensed stack trace. Condensing turns frames into methods and
 * maps compiler-generated MoveNext methods back to the method that owns the state machine. It
 * keeps only types in namespaces starting with Octopus, counts back-to-back repeats, folds
 * same-named decorator calls into the entry before them, and joins at most eight entries with
 * arrows.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Performance;

namespace Octopus.Core.ShouldNeverHappen.Strategies
{
    public class TelemetryStrategy(IPerformanceTelemetry performanceTelemetry) : IThisShouldNeverHappenStrategy
    {
        public void Write(string date, string message, StackTrace stackTrace)
        {
            var condensedStackTrace = Condense(stackTrace);

            var dimensions = new PerformanceTelemetryDimensions(new Dictionary<string, string>
            {
                { "Since", date },
                { "Message", message },
                { "StackTrace", condensedStackTrace },
            });

            // Every event goes under this one fixed name, so events differ only by their
            // dimensions.
            performanceTelemetry.Record("this-should-never-happen", dimensions);
        }

        /// <summary>
        /// Reduce the info/noise in the stacktrace
        ///
        /// Original:
        ///at Octopus.Core.ShouldNeverHappen.ThisShouldNeverHappen.Since.ThisShouldNeverHappenResponse.Throw[TCausedBy](TCausedBy causedBy)
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.<>c__DisplayClass3_0`1.<SaveAsync>b__0()
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.ExecuteWithRetry(Func`1 action, Int32 retryCount)
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.SaveAsync[TEntity](TEntity entity)+MoveNext()
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.AddSnapshotIfRequired[TEntity](TEntity entity)+MoveNext()
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.SaveAsync[TEntity](TEntity entity)+MoveNext()
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.<>c__DisplayClass3_0`1.<SaveAsync>b__0()
        ///at Octopus.Core.DataModel.Repository.AsyncRepositoryWriter.ExecuteWithRetry(Func`1 action, Int32 retryCount)
        ///at Section.AsyncRepositoryWriterDecorator`1.SaveAsync[T](T entity)
        ///at Octopus.Core.Features.Cluster.NodeHealthCheck.TryPersistSnapshotAsync(NodeHealthCheckSnapshot snapshot)+MoveNext()
        ///at Octopus.Core.Features.Cluster.NodeHealthCheck.SafeExecuteAsync(Func`1 action)+MoveNext()
        ///
        /// Condensed:
        /// ThisShouldNeverHappen.Throw ->
        /// AsyncRepositoryWriter.SaveAsync ->
        /// AsyncRepositoryWriter.SaveAsync ->
        /// AsyncRepositoryWriter.AddSnapshotIfRequired ->
        /// AsyncRepositoryWriter.SaveAsync ->
        /// AsyncRepositoryWriter.SaveAsync ->
        /// AsyncRepositoryWriter.ExecuteWithRetry ×2 + 1 decorator ->
        /// AsyncRepositoryWriterDecorator.SaveAsync ->
        /// NodeHealthCheck.TryPersistSnapshotAsync ->
        /// NodeHealthCheck.SafeExecuteAsync
        /// </summary>
        static string Condense(StackTrace stackTrace)
        {
            // Skip(1) drops the first frame, which is But itself when the trace was built there;
            // frames with no method are discarded before and after the lookup.
            return Condense(
                stackTrace
                .GetFrames()
                .WhereNotNull()
                .Select(f => f.GetMethod())
                .WhereNotNull()
                .Skip(1)
                .Select(method =>
                {
                    var originalMethodName = method.Name;
                    var isInDecorator = false;
                    var methodDeclaringType = method.DeclaringType;

                    // Async methods and iterators run inside compiler-generated state machine
                    // classes, so their frame shows MoveNext on that class rather than the method
                    // written in source.
                    if (methodDeclaringType != null && methodDeclaringType.IsDefined(typeof(CompilerGeneratedAttribute), false))
                    {
                        if (methodDeclaringType.IsAssignableTo(typeof(IAsyncStateMachine)) || methodDeclaringType.IsAssignableTo(typeof(IEnumerator))) // async && iterators
                        {
                            // On a match, method and type now name the owning method;
                            // isInDecorator comes back true only for iterators.
                            isInDecorator = TryResolveStateMachineMethod(ref method, ref methodDeclaringType);
                        }
                    }

                    // Example: an iterator GetItems seen as MoveNext becomes GetItems+MoveNext(),
                    // while an async SaveAsync becomes plain SaveAsync.
                    var condensedMethodName = isInDecorator
                        ? method.Name + "+" + originalMethodName + "()"
                        : method.Name;

                    // The filter that follows keeps only types whose namespace starts with
                    // Octopus, so later steps can rely on the declaring type being non-null.
                    return (method, methodDeclaringType, condensedMethodName);
                })
                .Where(m => m.methodDeclaringType?.Namespace?.StartsWith("Octopus") == true));
        }

        static string Condense(IEnumerable<(MethodBase method, Type? methodDeclaringType, string condensedMethodName)> methods)
        {
            // First pass merges back-to-back frames of the same method, so ExecuteWithRetry twice
            // in a row becomes one entry with duplicates 1. Second pass folds an entry into the
            // one before it when both share a condensed name and the later type is a document
            // store or query executor decorator.
            return methods.GroupConsecutiveMatches((previous, next) => previous.method == next.method)
                .Select(duplicates => (method: duplicates[0], duplicates: duplicates.Count - 1))
                .GroupConsecutiveMatches((previous, next) => previous.method.condensedMethodName == next.method.condensedMethodName && IsDecoratedWithDocumentStoreDecorator(next.method.methodDeclaringType))
                .Select(group =>
                {
                    var ((_, declaringType, methodName), duplicates) = group[0];

                    // duplicates 1 is shown as ×2, the total number of calls.
                    var duplicatesDescription = duplicates == 0
                        ? string.Empty
                        : $" ×{duplicates + 1}";

                    // Group size minus one counts the folded decorator frames: two extra frames
                    // give " + 2 decorators".
                    var decoratorsDescription = (group.Count - 1) switch
                    {
                        0 => string.Empty,
                        1 => " + 1 decorator",
                        var count => $" + {count} decorators"
                    };

                    // Only the first eight entries, nearest the capture point, are kept by the
                    // Take that follows.
                    return $"{declaringType!.Name}.{methodName}{duplicatesDescription}{decoratorsDescription}";
                })
                .Take(8)
                .StringJoin(" ->\n");
        }

        /// <summary>
        /// Searches the methods declared on the class enclosing the state machine for one whose
        /// StateMachineAttribute names that class. With no enclosing class or no match, both refs
        /// stay as they were and the result is false.
        /// </summary>
        static bool TryResolveStateMachineMethod(ref MethodBase method, ref Type? declaringType)
        {
            // Here we are trying to find the original method before MoveNext()
            // MoveNext() does not help indicate the responsibilities of the original code and here
            // we are trying to find the code of the original method instead.

            if (declaringType!.DeclaringType is not { } containerType)
            {
                return false;
            }

            var methods = GetMethods(containerType);

            if (methods == null)
            {
                return false;
            }

            foreach (var methodInfo in methods)
            {
                if (Attribute.GetCustomAttributes(methodInfo, typeof(StateMachineAttribute), inherit: false) is not StateMachineAttribute[] attributes)
                {
                    continue;
                }

                var found = false;
                var isItr = false;

                foreach (var attribute in attributes)
                {
                    if (attribute.StateMachineType == declaringType)
                    {
                        found = true;
                        // Plain and async iterator attributes set isItr; an
                        // AsyncStateMachineAttribute match replaces the method but leaves the
                        // result false.
                        isItr |= attribute is IteratorStateMachineAttribute or AsyncIteratorStateMachineAttribute;
                    }
                }

                if (found)
                {
                    method = methodInfo;
                    declaringType = methodInfo.DeclaringType!;
                    return isItr;
                }
            }

            return false;
        }

        internal static bool IsDecoratedWithDocumentStoreDecorator(Type? type)
        {
            // Strips the generic arity suffix, so XDocumentStoreDecorator`1 becomes
            // XDocumentStoreDecorator; the > 0 guard keeps names without a backtick whole.
            var typeName = type!.Name.IndexOf('`') is var genericIndicatorIndex and > 0
                ? type.Name[..genericIndicatorIndex]
                : type.Name;

            return typeName.EndsWith("DocumentStoreDecorator") ||
                   typeName.EndsWith("QueryExecutorDecorator");
        }

        internal static MethodInfo[]? GetMethods(Type type)
        {
            // DeclaredOnly skips inherited methods; private and static methods are searched too.
            return type.GetMethods(BindingFlags.Public |
                                   BindingFlags.DeclaredOnly |
                                   BindingFlags.NonPublic |
                                   BindingFlags.Instance |
                                   BindingFlags.Static);
        }
    }
}
