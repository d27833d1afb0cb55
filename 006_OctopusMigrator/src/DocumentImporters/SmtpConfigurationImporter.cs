/*
 * Imports the SMTP configuration document keyed by id on both sides. The source key is the source
 * id with no owner, and the destination key is the stored Id.
 */
using Nevermore;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class SmtpConfigurationImporter : ConventionBasedImporter<SmtpConfiguration, SmtpConfigurationValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, SmtpConfiguration destination)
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

        /// <summary>
        /// Passes straight through to the base conversion with no remapping.
        /// </summary>
        protected override SmtpConfiguration Convert(ImportedDocument source, ImportContext context, string id, SmtpConfiguration existing)
        {
            return base.Convert(source, context, id, existing);
        }
    }
}
