using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NServiceBus;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Persistence;
using Octopus.Core.Repositories;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Polly;
using Serilog;

namespace Octopus.Core.Features.Users.Rules.WhenAUserIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class CollateGroupsForNewUser : IEventuallyHandleEvent<UserCreatedEvent>
    {
        readonly IUserGroupCollator userGroupCollator;
        readonly IDocumentStore<Model.Users.User, UserId> userDocumentStore;
        readonly ILogger logger;

        public CollateGroupsForNewUser(IUserGroupCollator userGroupCollator,
            IDocumentStore<Model.Users.User, UserId> userDocumentStore,
            ILogger logger)
        {
            this.userGroupCollator = userGroupCollator;
            this.userDocumentStore = userDocumentStore;
            this.logger = logger;
        }

        /// <summary>
        /// Collates groups for a newly created user and then saves the user so that stored derived
        /// data catches up with the new group membership.
        /// </summary>
        public async Task Handle(UserCreatedEvent e, CancellationToken cancellationToken)
        {
            // Retries without limit, and only on concurrency conflicts; every other exception
            // escapes to the message pipeline. Each attempt reloads the user, so a retry works on
            // fresh data rather than the copy that lost the race.
            await Policy.Handle<DbUpdateConcurrencyException>().RetryForeverAsync((exception, i, context) =>
            {
                logger.Warning(exception, "Failed to collate groups for {UserId}. Trying again...", e.UserId);
            }).ExecuteAsync(async () =>
            {
                var user = await userDocumentStore.GetOrNullAsync(e.UserId, cancellationToken);

                // The user can be deleted between creation and this handler running; there is
                // nothing to collate then, and retrying would not help.
                if (user == null)
                {
                    logger.Information("User {UserId} appears to have been deleted already. Not collating groups.", e.UserId);
                    return;
                }

                // A false result means nothing changed, so the save is skipped and no needless
                // write or concurrency conflict is risked.
                var collateResult = await userGroupCollator.CollateForNewUser(user, cancellationToken);
                if (!collateResult)
                    return;

                //one long-word explanation for this: This is a distributed system
                //in rough terms, calling `userGroupCollator.CollateForNewUser` is going to result in the creation `UserInGroup` objects
                //however, the changes are more spread out than that (mostly because of ordering and dependencies) but it all resolves into `UserInGroup` objects
                //the important thing about that is that we then get into an order of operations discussion, and because it's a eventually consistent thing, there's no guarantee that we'll do things in the correct order
                //(in this case, we aren't (I believe due to this call/handler being triggered sometimes earlier than has historically been expected which may be a Tentacle Registration issue))
                //the 'fix' here is to just update the model, which will update the hash, partner tables, and search index. That will make it more likely that it shows up in the next search/UI load.
                //it does _not_ guarantee no cache will ever return something inaccurate, but it will increase the odds to a more acceptable level

                //we should not merely call `documentStore.SaveOrUpdate` here because it will overwrite other changes that
                //might have been made - potentially including the addition of Teams. Instead we factor out
                //`userGroupCollator.CollateForNewUser` so that it can be called with a User instead of a UserId
                await userDocumentStore.Update(user, cancellationToken);
            });
        }
    }
}
