/*
 * Keeps the raw JSON that each entity was loaded from, so callers can read it back later by
 * entity. While any capture scope is open, Listener.DocumentToEntity stores the document in a weak
 * table keyed by the entity. GetJson looks the JSON up there. EnableJsonCapturing opens a scope by
 * raising a shared counter and returns a disposable that lowers it again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Raven.Client;
using Raven.Client.Listeners;
using Raven.Json.Linq;

namespace Octopus.Core.Persistance
{
    public static class JsonCapturer
    {
        /// <summary>
        /// Weak keys let captured JSON be collected along with its entity, and lookups match by
        /// object reference.
        /// </summary>
        static readonly ConditionalWeakTable<object, RavenJObject> OriginalJsonTable = new ConditionalWeakTable<object, RavenJObject>();
        /// <summary>
        /// This counts the open scopes across all sessions and threads; for example, two opens and
        /// one dispose leave capturing on.
        /// </summary>
        static int enabled;

        public static bool Enabled { get { return enabled > 0; }}

        public static IDisposable EnableJsonCapturing(this IDocumentSession session)
        {
            Interlocked.Increment(ref enabled);
            return new JsonCapturingSession(DecrementEnabled);
        }

        public static RavenJObject GetJson(this IDocumentSession session, object document)
        {
            RavenJObject json;
            // Returns null when the entity was not materialized during an open scope.
            if (!OriginalJsonTable.TryGetValue(document, out json))
                return null;

            return json;
        }

        static void StoreOriginalJson(object target, RavenJObject json)
        {
            // If the same entity is loaded again, its earlier JSON is replaced.
            OriginalJsonTable.AddOrUpdate(target, json);
        }

        static void DecrementEnabled()
        {
            Interlocked.Decrement(ref enabled);
        }

        #region Nested types

        public class Listener : IDocumentConversionListener
        {
            public void EntityToDocument(string key, object entity, RavenJObject document, RavenJObject metadata)
            {
            }

            public void DocumentToEntity(string key, object entity, RavenJObject document, RavenJObject metadata)
            {
                if (Enabled)
                    StoreOriginalJson(entity, document);
            }
        }

        class JsonCapturingSession : IDisposable
        {
            readonly Action callback;

            public JsonCapturingSession(Action callback)
            {
                this.callback = callback;
            }

            public void Dispose()
            {
                callback();
            }
        }

        #endregion
    }
}
