/*
 * Commits a scoped document session by saving its changes. Initialize and Rollback have empty
 * bodies, so a failed save is simply rethrown after Rollback.
 */
using Raven.Client;

namespace Octopus.Core.Persistance
{
	public class UnitOfWork : IUnitOfWork
	{
		readonly IDocumentSession session;

		public UnitOfWork(IDocumentSession session)
		{
			this.session = session;
		}

		public void Initialize()
		{
		}

		public IDocumentSession Session { get { return session; } }

		public void Commit()
		{
			try
			{
				session.SaveChanges();
			}
			catch
			{
				Rollback();
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

        public void Rollback()
        {
        }
    }
}
