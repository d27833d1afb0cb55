/*
 * Builds a multi-map index that lets events be looked up by any document they relate to. For each
 * of six event types, a map emits one entry per related document id. Each entry carries the event
 * id, the document id, the user and the time. AddMapFor builds that map as an expression tree, and
 * the constructor registers one map per type before marking all four fields as stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Model.Events;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Core.Indexes
{
    public class EventsByDocument : AbstractMultiMapIndexCreationTask<EventsByDocument.Result>
    {
        /// <summary>
        /// Only the event types listed here are indexed; a new event type must get its own
        /// AddMapFor call to appear in results.
        /// </summary>
        public EventsByDocument()
        {
            AddMapFor<ProjectEditedEvent>();
            AddMapFor<DeploymentQueuedEvent>();
            AddMapFor<TaskCancelledEvent>();
            AddMapFor<ReleaseCreatedEvent>();
            AddMapFor<ReleaseEditedEvent>();
            AddMapFor<ReleaseVariablesUpdatedEvent>();
            // Stored fields can be read straight from the index, without loading each event
            // document.
            Store(r => r.DocumentId, FieldStorage.Yes);
            Store(r => r.EventId, FieldStorage.Yes);
            Store(r => r.UserId, FieldStorage.Yes);
            Store(r => r.Occurred, FieldStorage.Yes);
        }

        /// <summary>
        /// Registers a map equivalent to "from e in events from r in e.RelatedDocumentIds select
        /// new Result", for a single event type.
        /// </summary>
        void AddMapFor<TEvent>() where TEvent : Event
        {
            // This parameter is both the source passed to SelectMany and the parameter of the
            // final lambda, so the two must be the same instance.
            var events = Expression.Parameter(typeof(IEnumerable<TEvent>), "events");

            // Selects SelectMany<TSource, TCollection, TResult>(source, collectionSelector,
            // resultSelector). The parameter-type check rules out the overload whose collection
            // selector also takes an int index. Single throws if zero or several overloads match.
            // The method is then closed over TEvent, string and Result.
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
                                    )).MakeGenericMethod(typeof(TEvent), typeof(string), typeof(Result));
            // The tree is a static call (null instance) of that SelectMany. For example, an event
            // with RelatedDocumentIds ["projects-1", "releases-3"] yields two entries with the
            // same EventId and different DocumentIds, and an event with an empty list yields no
            // entries.
            AddMap(
                Expression.Lambda<Func<IEnumerable<TEvent>, IEnumerable>>(
                    Expression.Call(null, method,
                    events,
                    (Expression<Func<TEvent, IEnumerable<string>>>)(e => e.RelatedDocumentIds),
                    ((Expression<Func<TEvent, string, Result>>)
                    ((e, r) => new Result
                        {
                            EventId = e.Id,
                            DocumentId = r,
                            UserId = e.UserId,
                            Occurred = e.Occurred
                        }))), events)
                );
        }

        /// <summary>
        /// One index entry per event and related document pair; DocumentId is the key that lookups
        /// filter on.
        /// </summary>
        public class Result
        {
            public string DocumentId { get; set; }
            public string UserId { get; set; }
            public string EventId { get; set; }
            public DateTimeOffset Occurred { get; set; }
        }
    }
}
