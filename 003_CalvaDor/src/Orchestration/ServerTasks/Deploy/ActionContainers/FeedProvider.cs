/*
 * Loads a feed by a value that may be either its ID or its name. The query runs inside a unit of
 * work supplied by the injected executor.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.Orchestration.ServerTasks.Deploy.Feeds;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers
{
    internal class FeedProvider: IFeedProvider
    {
        readonly IUnitOfWorkExecutor executor;

        public FeedProvider(IUnitOfWorkExecutor executor)
        {
            this.executor = executor;
        }
        
        public async Task<IFeed> LoadFeed(FeedIdOrName feedIdOrName, CancellationToken cancellationToken)
        {
            return await executor.Execute<IDocumentStore<Feed, string>, IFeed>(
                async (feedDocumentStore, ct) =>
                {
                    IFeed? mavenFeed = null;
                    // A null argument skips the query and makes the method return null.
                    if (feedIdOrName is not null)
                    {
                        // One query matches on Id or Name, and SingleOrDefault then runs over the
                        // materialised list. No match gives null, while two matches throw
                        // InvalidOperationException, for example when one feed's ID equals another
                        // feed's name.
                        mavenFeed = (await feedDocumentStore.Query().Where(f => f.Id == feedIdOrName.Value || f.Name == feedIdOrName.Value).ToListAsync(ct)).SingleOrDefault();
                    }
                    
                    return mavenFeed;
                }, cancellationToken, nameof(LoadFeed));
        }
    }
}
