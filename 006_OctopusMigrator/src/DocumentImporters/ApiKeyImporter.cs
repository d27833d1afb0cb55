/*
 * Imports API keys matched by identical id. A key that already exists in the destination is
 * returned untouched. A new key is converted and its user id remapped through the identity map.
 */
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class ApiKeyImporter : ConventionBasedImporter<ApiKey, ApiKeyValidator>
    {
        /// <summary>
        /// The source id serves as the match key and is compared with destination ids; no owner is
        /// set.
        /// </summary>
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = source.SourceId,
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ApiKey destination)
        {
            return destination.Id;
        }

        protected override ApiKey Convert(ImportedDocument document, ImportContext context, string id, ApiKey existing)
        {
            if (existing != null)
            {
                // We do not want this to run, since it would overwrite the existing api key.
                return existing;
            }

            var converted = base.Convert(document, context, id, null);
            converted.ChangeUser(context.IdentityMap.Remap(converted.UserId));
            return converted;
        }
    }
}
