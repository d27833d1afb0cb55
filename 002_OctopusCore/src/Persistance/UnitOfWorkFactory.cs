/*
 * Runs caller code in a short-lived unit of work. Each call begins a child Autofac lifetime scope,
 * resolves an IUnitOfWork there and hands its session to the callback. Changes are saved only when
 * the callback returns normally. Disposing the scope then disposes the scoped session.
 */
using System;
using Autofac;
using Raven.Client;

namespace Octopus.Core.Persistance
{
	public class UnitOfWorkFactory : IUnitOfWorkFactory
	{
		readonly ILifetimeScope lifetimeScope;

		public UnitOfWorkFactory(ILifetimeScope lifetimeScope)
		{
			this.lifetimeScope = lifetimeScope;
		}

        public void InSession(Action<IDocumentSession> callback)
        {
            // The new scope is what provides a new session, since sessions and units of work live
            // per lifetime scope.
            using (var newLifetime = lifetimeScope.BeginLifetimeScope())
            {
                var unitOfWork = newLifetime.Resolve<IUnitOfWork>();
                unitOfWork.Initialize();

                try
                {
                    callback.Invoke(unitOfWork.Session);
                    // Commit runs only after the callback succeeds; an exception from the callback
                    // skips it.
                    unitOfWork.Commit();
                }
                catch (Exception)
                {
                    unitOfWork.Rollback();
                    // Failures from both the callback and the commit propagate; a commit failure
                    // passes through Rollback twice, once inside Commit and once here.
                    throw;
                }
            }
        }

	    public TReturn InSession<TReturn>(Func<IDocumentSession, TReturn> callback)
		{
			// The closure captures the value; if the callback throws, the exception propagates and
			// no value is returned.
			var returnValue = default(TReturn);
			InSession(session =>
			          	{
			          		returnValue = callback(session);
			          	});
			return returnValue;
		}
	}
}
