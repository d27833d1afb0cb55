/*
 * Supplies a name string for a transaction.
 */
namespace Octopus.Core.Infrastructure.Persistence
{
    public interface ITransactionNamingService
    {
        string GetName();
    }
}
