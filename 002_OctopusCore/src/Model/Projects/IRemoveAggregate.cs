/*
 * Removes one aggregate asynchronously, passing command options through to the persistence layer.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Projects;

public interface IRemoveAggregate<in TAggregate, in TKey> where TAggregate : IId<TKey>
{
    Task Remove(TAggregate item, ICommandOptions commandOptions, CancellationToken cancellationToken);
}
