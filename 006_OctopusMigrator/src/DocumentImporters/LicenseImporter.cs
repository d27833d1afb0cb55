/*
 * Imports the license under the fixed key "license" on both sides, so any stored license matches
 * the imported one. When a license already exists it is kept, and the imported text is only
 * logged.
 */
using Nevermore;
using Octopus.Core.Model.Installation;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class LicenseImporter : ConventionBasedImporter<License, LicenseValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, License destination)
        {
            return "license";
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner { Key = "license", OwnerId = null };
        }

        protected override License Convert(ImportedDocument source, ImportContext context, string id, License existing)
        {
            var destination = base.Convert(source, context, id, existing);
            // Conversion still runs first, so the imported license text can be written to the
            // warning.
            if (existing != null)
            {
                Log.WarnFormat("Did not overwrite existing license. Imported license was\r\n{0}", destination.LicenseText);
                return existing;
            }

            return destination;
        }
    }
}
