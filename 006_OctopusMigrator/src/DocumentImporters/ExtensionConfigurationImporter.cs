/*
 * Imports extension configuration documents with no owner, matching source and destination
 * directly by id. The constructor turns on the ForceOverwrite flag, and Convert adds nothing to
 * the base conversion.
 */
using Nevermore;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class ExtensionConfigurationImporter : ConventionBasedImporter<ExtensionConfiguration, ExtensionConfigurationValidator>
    {
        public ExtensionConfigurationImporter()
        {
            // Set in the constructor so the flag holds before any document is processed.
            ForceOverwrite = true;
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ExtensionConfiguration destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner { Key = source.SourceId, OwnerId = null };
        }

        protected override ExtensionConfiguration Convert(ImportedDocument source, ImportContext context, string id, ExtensionConfiguration existing)
        {
            return base.Convert(source, context, id, existing);
        }
    }
}
