/*
 * Imports features configuration documents with no owner, matching source and destination directly
 * by id. Unlike the extension configuration importer, it leaves ForceOverwrite unset, and Convert
 * only delegates to the base conversion.
 */
using Nevermore;
using Octopus.Core.Model.Features;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class FeaturesConfigurationImporter : ConventionBasedImporter<FeaturesConfiguration, FeaturesConfigurationValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, FeaturesConfiguration destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner { Key = source.SourceId, OwnerId = null };
        }

        protected override FeaturesConfiguration Convert(ImportedDocument source, ImportContext context, string id, FeaturesConfiguration existing)
        {
            return base.Convert(source, context, id, existing);
        }
    }
}
