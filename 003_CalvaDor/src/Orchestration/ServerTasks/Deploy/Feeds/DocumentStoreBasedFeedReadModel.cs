/*
 * Looks up a single feed by a value that may be either its id or its name, running the query
 * inside a unit of work. The match, or null, is then converted to an ExecutionsFeed by a mapper
 * that also receives the injected ECR credentials.
 */
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.Feeds;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Packages.AwsElasticContainerRegistry;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Model.Feeds;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Feeds
{
    class DocumentStoreBasedFeedReadModel : IFeedReadModel
    {
        private readonly IUnitOfWorkExecutor executor;
        private readonly AwsElasticContainerRegistryCredentials ecrCredentials;

        public DocumentStoreBasedFeedReadModel(IUnitOfWorkExecutor executor, AwsElasticContainerRegistryCredentials ecrCredentials)
        {
            this.executor = executor;
            this.ecrCredentials = ecrCredentials;
        }
        
        public async Task<ExecutionsFeed> GetFeed(FeedIdOrName feedIdOrName, CancellationToken cancellationToken)
            => await executor.Execute<IDocumentStore<Feed, string>, ExecutionsFeed>(
                async (feedDocumentStore, ct) =>
                {
                    IFeed? feed = null;
                    // A null FeedIdOrName skips the query, so feed stays null and the mapper is
                    // called with null.
                    if (feedIdOrName != null)
                        feed = (await feedDocumentStore.Query().Where(f => f.Id == feedIdOrName.Value || f.Name == feedIdOrName.Value)
                            .ToListAsync(ct)).SingleOrDefault();

                    return MapFromFeedToExecutionsFeed.MapWithResolvedEcrCredentials(feed, ecrCredentials);
                },
                cancellationToken,
                "GetFeed");
    }
}
