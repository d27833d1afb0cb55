/*
 * Runs a callback inside a fresh session, either with or without returning a value.
 */
using System;
using Raven.Client;

namespace Octopus.Core.Persistance
{
	public interface IUnitOfWorkFactory
	{
		void InSession(Action<IDocumentSession> callback);
		TReturn InSession<TReturn>(Func<IDocumentSession, TReturn> callback);
	}
}
