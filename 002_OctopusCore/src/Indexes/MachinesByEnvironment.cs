/*
 * Builds an index that maps each environment id to the machines belonging to it. The constructor
 * assembles, as an expression tree, a SelectMany over each machine's Environments that emits one
 * entry per machine and environment pair. Both fields are then stored so lookups need not load
 * machine documents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Model;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Core.Indexes
{
    public class MachinesByEnvironment : AbstractIndexCreationTask<Machine, MachinesByEnvironment.Result>
    {
        public MachinesByEnvironment()
        {
            // This parameter is shared between the SelectMany source and the outer lambda, so both
            // refer to the same input sequence.
            var machines = Expression.Parameter(typeof(IEnumerable<Machine>), "machines");

            // Finds SelectMany<TSource, TCollection, TResult>(source, collectionSelector,
            // resultSelector) by signature, skipping the indexed overload. Single fails fast
            // unless exactly one match exists. The method is closed over Machine, string and
            // Result.
            MethodInfo method =
                typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Single(m1 =>
                            m1.Name == "SelectMany" && m1.IsGenericMethodDefinition && m1.IsStatic &&
                            m1.GetGenericArguments().Length == 3 &&
                            m1.GetParameters().Length == 3 &&
                            m1.ReturnType == typeof(IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[2]) &&
                            m1.GetParameters().Select(p => p.ParameterType)
                                .SequenceEqual(new[]
                                                {
                                                    typeof(IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[0]),
                                                    typeof(Func<,>).MakeGenericType(m1.GetGenericArguments()[0],
                                                        typeof(IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[1])),
                                                    typeof(Func<,,>).MakeGenericType(m1.GetGenericArguments()[0],
                                                        m1.GetGenericArguments()[1],
                                                        m1.GetGenericArguments()[2])
                                                }
                                    )).MakeGenericMethod(typeof(Machine), typeof(string), typeof(Result));

            // For example, a machine in environments ["environments-1", "environments-2"] produces
            // two entries with the same MachineId. A machine with an empty Environments list
            // produces none, so it is found under no environment.
            Map = Expression.Lambda<Func<IEnumerable<Machine>, IEnumerable>>(
                    Expression.Call(null, method,
                    machines,
                    (Expression<Func<Machine, IEnumerable<string>>>)(m => m.Environments),
                    ((Expression<Func<Machine, string, Result>>)
                    ((m, e) => new Result 
                        { 
                            EnvironmentId = e,
                            MachineId = m.Id
                        }))), machines
                );

            // With both fields stored, a query by EnvironmentId can return MachineIds straight
            // from the index.
            Store(r => r.EnvironmentId, FieldStorage.Yes);
            Store(r => r.MachineId, FieldStorage.Yes);
        }

        public class Result
        {
            public string EnvironmentId { get; set; }
            public string MachineId { get; set; }
        }
    }
}
