/*
 * Builds a named relational transaction from a database context and the query context it will run
 * under.
 */
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.RelationalStorage
{
    public interface IOctopusRelationalTransactionFactory
    {
        IOctopusRelationalTransaction Build(
            OctopusDbContext dbContext,
            IOctopusQueryContext context,
            string transactionName
        );
    }
}
