/*
 * Imports event notification subscriptions, keyed by id on both sides with no owner. Conversion
 * remaps the email and webhook team lists and the user, project, environment and tenant filter
 * lists through the identity map. When a destination subscription already exists, ids from it that
 * the identity map does not report as existing in the source are appended. This way, references
 * that only the destination knows survive the update.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class SubscriptionImporter : ConventionBasedImporter<Subscription, SubscriptionValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, Subscription destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = source.SourceId,
                OwnerId = null
            };
        }

        protected override Subscription Convert(ImportedDocument source, ImportContext context, string id, Subscription existing)
        {
            var converted = base.Convert(source, context, id, existing);
            // Both helpers change the converted subscription's lists in place and read the
            // existing subscription only for ids to carry over.
            RemapTeamMappings(context, converted, existing);
            RemapFilterMappings(context, converted, existing);

            return converted;
        }

        private static void RemapTeamMappings(ImportContext context, Subscription destination, Subscription existing)
        {
            // Remap is called for its effect on the list; its return value is not used.
            context.IdentityMap.Remap(destination.EventNotificationSubscription.EmailTeams);
            context.IdentityMap.Remap(destination.EventNotificationSubscription.WebhookTeams);

            if (existing != null)
            {
                // For example, suppose the existing email teams are A and B and only A is reported
                // by ExitsInSource. B is then appended after the remapped source teams, and A is
                // not appended again.
                var teamIdsFromExistingNotIn = existing.EventNotificationSubscription.EmailTeams.Where(teamId => !context.IdentityMap.ExitsInSource(teamId));
                destination.EventNotificationSubscription.EmailTeams.AddRange(teamIdsFromExistingNotIn);

                var teamIdsFromExistingNotInWebhook = existing.EventNotificationSubscription.WebhookTeams.Where(teamId => !context.IdentityMap.ExitsInSource(teamId));
                destination.EventNotificationSubscription.WebhookTeams.AddRange(teamIdsFromExistingNotInWebhook);
            }
        }

        private static void RemapFilterMappings(ImportContext context, Subscription destination, Subscription existing)
        {
            context.IdentityMap.Remap(destination.EventNotificationSubscription.Filter.Users);
            context.IdentityMap.Remap(destination.EventNotificationSubscription.Filter.Projects);
            context.IdentityMap.Remap(destination.EventNotificationSubscription.Filter.Environments);
            context.IdentityMap.Remap(destination.EventNotificationSubscription.Filter.Tenants);

            // Merging happens only on updates; a new subscription holds just the remapped source
            // ids, and each filter list is merged on its own.
            if (existing != null)
            {
                var userIdsFromExistingNotIn = existing.EventNotificationSubscription.Filter.Users.Where(userId => !context.IdentityMap.ExitsInSource(userId));
                destination.EventNotificationSubscription.Filter.Users.AddRange(userIdsFromExistingNotIn);
                var projectIdsFromExistingNotIn = existing.EventNotificationSubscription.Filter.Projects.Where(projectId => !context.IdentityMap.ExitsInSource(projectId));
                destination.EventNotificationSubscription.Filter.Projects.AddRange(projectIdsFromExistingNotIn);
                var environmentIdsFromExistingNotIn = existing.EventNotificationSubscription.Filter.Environments.Where(environmentId => !context.IdentityMap.ExitsInSource(environmentId));
                destination.EventNotificationSubscription.Filter.Environments.AddRange(environmentIdsFromExistingNotIn);
                var tenantIdsFromExistingNotIn = existing.EventNotificationSubscription.Filter.Tenants.Where(tenantId => !context.IdentityMap.ExitsInSource(tenantId));
                destination.EventNotificationSubscription.Filter.Tenants.AddRange(tenantIdsFromExistingNotIn);
            }
        }
    }
}
