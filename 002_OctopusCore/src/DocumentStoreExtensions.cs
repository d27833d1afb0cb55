/*
 * Opens a RavenDB session, hands it to a callback and disposes it afterwards, even if the callback
 * throws.
 */
using System;
using Raven.Client;
using Raven.Client.Linq;

public static class DocumentStoreExtensions
{
    public static void InSession(this IDocumentStore store, Action<IDocumentSession> sessionCallback)
    {
        using (var session = store.OpenSession())
        {
            sessionCallback(session);
        }
    }
}
