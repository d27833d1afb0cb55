/*
 * Indexes group ancestry so that each group can be found together with all of its direct and
 * indirect parent group ids. The constructor builds a map as an expression tree that flattens each
 * GroupAncestry document's Lineages into one entry per lineage. It then stores both fields so
 * results can be read from the index.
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
    public class GroupIndirectParents : AbstractIndexCreationTask<GroupAncestry, GroupIndirectParents.Result>
    {
        public GroupIndirectParents()
        {
            // This parameter serves as both the SelectMany source and the map lambda's parameter,
            // tying the call to its input.
            var groups = Expression.Parameter(typeof (IEnumerable<GroupAncestry>), "groups");

            // Picks the three-argument SelectMany whose result selector receives the source and
            // the collection item. The parameter-type comparison excludes the indexed overload,
            // and Single throws unless exactly one overload matches. It is closed over
            // GroupAncestry, GroupLineage and Result.
            MethodInfo selectManyWith3Parameters =
                typeof (Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Single(m1 =>
                            m1.Name == nameof(Enumerable.SelectMany) &&
                            m1.IsGenericMethodDefinition &&
                            m1.IsStatic &&
                            m1.GetGenericArguments().Length == 3 &&
                            m1.GetParameters().Length == 3 &&
                            m1.ReturnType == typeof (IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[2]) &&
                            m1.GetParameters().Select(p => p.ParameterType)
                                .SequenceEqual(new[]
                                {
                                    typeof (IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[0]),
                                    typeof (Func<,>).MakeGenericType(m1.GetGenericArguments()[0],
                                        typeof (IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[1])),
                                    typeof (Func<,,>).MakeGenericType(m1.GetGenericArguments()[0],
                                        m1.GetGenericArguments()[1],
                                        m1.GetGenericArguments()[2])
                                })).MakeGenericMethod(typeof (GroupAncestry), typeof (GroupLineage), typeof (Result));

            // For example, an ancestry document with two lineages yields two entries, each keyed
            // by that lineage's GroupId with its parent id array. A document with no lineages
            // yields no entries.
            Map = Expression.Lambda<Func<IEnumerable<GroupAncestry>, IEnumerable>>(Expression.Call(null,
                selectManyWith3Parameters,
                groups,
                (Expression<Func<GroupAncestry, IEnumerable<GroupLineage>>>) (g => g.Lineages),
                ((Expression<Func<GroupAncestry, GroupLineage, Result>>)
                    ((g, lineage) => new Result
                    {
                        GroupId = lineage.GroupId,
                        ParentGroupIds = lineage.DirectAndIndirectParentGroupIds,
                    }))), groups);

            // Storing both fields lets queries return a group's parents straight from the index,
            // without loading the ancestry document.
            Store(m => m.GroupId, FieldStorage.Yes);
            Store(m => m.ParentGroupIds, FieldStorage.Yes);
        }

        /// <summary>
        /// ParentGroupIds is an array, so one entry holds every direct and indirect parent of the
        /// group.
        /// </summary>
        public class Result
        {
            public string GroupId { get; set; }
            public string[] ParentGroupIds { get; set; }
        }
    }
}
