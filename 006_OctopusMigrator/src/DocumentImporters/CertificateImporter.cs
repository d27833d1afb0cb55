/*
 * Imports certificates matched by identical id. After conversion, the environment, tenant and
 * tenant-tag collections are passed to the identity map. When a destination certificate already
 * exists, its environment and tenant lists are replaced by the converted ones, keeping ids that
 * ExitsInSource reports false for.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class CertificateImporter : ConventionBasedImporter<Octopus.Core.Model.Certificate, CertificateValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = source.SourceId,
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Octopus.Core.Model.Certificate destination)
        {
            return destination.Id;
        }

        protected override Octopus.Core.Model.Certificate Convert(ImportedDocument source, ImportContext context, string id, Octopus.Core.Model.Certificate existing)
        {
            var converted = base.Convert(source, context, id, existing);
            context.IdentityMap.RemapOptional(converted.EnvironmentIds);
            context.IdentityMap.RemapOptional(converted.TenantIds);
            context.IdentityMap.RemapOptional(converted.TenantTags);

            if (existing != null)
            {
                //Do not remove existing item
                var toRemoveEnv = existing.EnvironmentIds.Where(environmentId => !context.IdentityMap.ExitsInSource(environmentId.Value)).ToList();
                // ReplaceAll followed by AddRange puts destination-only ids after the source's.
                // For example, existing [Env-1, Env-9], where only Env-1 is in the source, and
                // converted [Env-1] end as [Env-1, Env-9].
                existing.EnvironmentIds.ReplaceAll(converted.EnvironmentIds);
                existing.EnvironmentIds.AddRange(toRemoveEnv);

                var toRemoveTenant = existing.TenantIds.Where(tenantId => !context.IdentityMap.ExitsInSource(tenantId.Value)).ToList();
                existing.TenantIds.ReplaceAll(converted.TenantIds);
                existing.TenantIds.AddRange(toRemoveTenant);
                return existing;
            }

            return converted;
        }
    }
}
