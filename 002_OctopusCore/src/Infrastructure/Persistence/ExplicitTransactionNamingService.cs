/*
 * Returns the name passed to its constructor on every call, without looking at request or
 * execution context.
 */
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.Infrastructure.Persistence
{
    public class ExplicitTransactionNamingService : ITransactionNamingService
    {
        private readonly string name;

        public ExplicitTransactionNamingService(string name)
        {
            this.name = name;
        }

        public string GetName() => name;
    }
}
