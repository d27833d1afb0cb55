/*
 * Deletes one document through a query executor that the caller supplies.
 */
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Indexes
{
    public interface IDeleteCommand
    {
        void Delete(IOctopusQueryExecutor queryExecutor, IDocument document);
    }
}
