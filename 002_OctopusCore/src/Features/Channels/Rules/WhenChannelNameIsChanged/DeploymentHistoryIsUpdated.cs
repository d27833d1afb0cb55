/*
 * Reacts to a channel-name-changed event by copying the channel's current stored name into the
 * DeploymentHistory rows for that channel. The event carries only the id, so the channel is
 * reloaded and whatever name is stored when the handler runs is written. The write is one raw SQL
 * UPDATE wrapped in a Polly retry policy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Polly;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Channels.Rules.WhenChannelNameIsChanged
{
    [Endpoint("MessageBusEndpoint")]
    public class DeploymentHistoryIsUpdated : IEventuallyHandleEvent<ChannelNameChangedEvent>
    {
        readonly ILogger logger;
        readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;

        public DeploymentHistoryIsUpdated(ILogger logger, IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore,   IReadOnlyDocumentStore<Model.Projects.Channel,string> channelDocumentStore)
        {
            this.logger = logger;
            this.deploymentHistoryStore = deploymentHistoryStore;
            this.channelDocumentStore = channelDocumentStore;
        }
        
        public async Task Handle(ChannelNameChangedEvent e, CancellationToken cancellationToken)
        {
            var channel = await channelDocumentStore.GetOrNullAsync(e.ChannelId.Value, cancellationToken);
            // A missing channel is not an error here: a warning is logged and the handler returns
            // without retrying or throwing, and no history rows change.
            if (channel == null)
            {
                logger.Warning("Cannot update DeploymentHistory, Channel {ChannelId} not found.", e.ChannelId);
                return;
            }
            
            // Any exception triggers a retry, up to five times, waiting attempt number times three
            // seconds. That gives waits of 3, 6, 9, 12 and 15 seconds, 45 seconds in total across
            // up to six executions. If the last retry also fails, the exception propagates out of
            // Handle.
            var policy = Polly.Policy.Handle<Exception>()
                .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(i * 3), (ex, span) =>
                {
                    logger.Warning(ex, "Failed to update DeploymentHistory. Trying again in {Span} seconds...", span);
                });

            // The ct passed into the delegate is the token Polly supplies from cancellationToken,
            // so cancellation reaches both the waits between retries and the SQL call.
            await policy.ExecuteAsync(async ct =>
            {
                // A single UPDATE covers every history row for the channel, and matching zero rows
                // is not an error. The name and id are sent as command parameters rather than
                // built into the SQL text.
                await deploymentHistoryStore
                    .AsSystemRunner()
                    .GetQueryExecutor()
                    .DbContext.Database
                    .ExecuteNonQueryAsync(@"UPDATE [dbo].[DeploymentHistory] SET ChannelName = @channelName WHERE ChannelId = @channelId", ct,
                        new CommandParameterValues()
                            { { "channelName", channel.Name }, { "channelId", e.ChannelId } });
            }, cancellationToken);

        }
    }
}
