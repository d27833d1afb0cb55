/*
 * Imports space accounts, matching a source account to a destination account with the same id.
 * Conversion remaps the account's environment, tenant and tenant-tag references through the import
 * context's identity map. When the destination already has the account, that existing object is
 * updated in place and returned, so references unknown to the source are kept.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class AccountImporter : ConventionBasedImporter<SpaceAccount, AccountValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = source.SourceId,
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, SpaceAccount destination)
        {
            return destination.Id;
        }


        protected override SpaceAccount Convert(ImportedDocument document, ImportContext context, string id, SpaceAccount existing)
        {
            // The existing destination account is not passed to the base conversion. A fresh copy
            // is built from the source, and only its remapped id lists are merged into existing
            // below.
            var converted = base.Convert(document, context, id, null);
            converted.ChangeEnvironmentIds(context.IdentityMap.Remap(converted.EnvironmentIds));
            converted.ChangeTenantIds(context.IdentityMap.Remap(converted.TenantIds));
            converted.ChangeTenantedDeploymentContext(converted.TenantedDeploymentParticipation, converted.TenantIds, context.IdentityMap.RemapOptional(converted.TenantTags));

            if (existing != null)
            {
                //Do not remove existing item
                var toRemoveEnv = existing.EnvironmentIds.Where(environmentId => !context.IdentityMap.ExitsInSource(environmentId.Value)).ToList();
                // Ids that ExitsInSource reports false for are appended after the remapped source
                // ids. For example, existing [Env-1, Env-9], where only Env-1 is in the source,
                // and converted [Env-5] give [Env-5, Env-9].
                existing.ChangeEnvironmentIds(converted.EnvironmentIds.Concat(toRemoveEnv).ToList());

                var toRemoveTenant = existing.TenantIds.Where(tenantId => !context.IdentityMap.ExitsInSource(tenantId.Value)).ToList();
                existing.ChangeTenantIds(converted.TenantIds.Concat(toRemoveTenant).ToList());
                return existing;
            }

            return converted;
        }
    }
}
