/*
 * Wraps one document session with initialize, commit and rollback steps.
 */
using Raven.Client;

namespace Octopus.Core.Persistance
{
	public interface IUnitOfWork
	{
		void Initialize();
		IDocumentSession Session { get; }
		void Commit();
        void Rollback();
    }
}
