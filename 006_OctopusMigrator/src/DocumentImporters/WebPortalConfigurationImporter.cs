/*
 * Imports the web portal configuration, matching source and destination purely by id. The source
 * key is the source document id, the destination key is the stored id, and no owner is set.
 * Convert adds nothing to the base conversion.
 */
using System;
using Nevermore;
using Octopus.Core.Validation;
using Octopus.Core.WebPortal;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class WebPortalConfigurationImporter : ConventionBasedImporter<WebPortalConfiguration, WebPortalConfigurationValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, WebPortalConfiguration destination)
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

        protected override WebPortalConfiguration Convert(ImportedDocument source, ImportContext context, string id, WebPortalConfiguration existing)
        {
            var destination = base.Convert(source, context, id, existing);
            return destination;
        }
    }
}
