using Nevermore;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Migrator.DocumentImporters
{
    public class CertificateConfigurationImporter : ConventionBasedImporter<CertificateConfiguration, CertificateConfigurationValidator>
    {
        /// <summary>
        /// Maps the older certificate type name onto CertificateConfiguration so older exports can
        /// be read.
        /// </summary>
        static CertificateConfigurationImporter()
        {
            //Certificate configuration in <3.6.0 does not implement ICertificateData but we need a way to migrate it
            TypeConversionBinder.Instance.RegisterTypeConversion("Octopus.Core", "Octopus.Core.Model.Certificates.Certificate", typeof(CertificateConfiguration));
        }

        public CertificateConfigurationImporter()
        {
            // Presumably keeps the fixed configuration ids instead of generating new ones.
            SpecialIds();
        }

        protected override CertificateConfiguration Convert(ImportedDocument source, ImportContext context, string id, CertificateConfiguration existing)
        {
            var certificateConfiguration = base.Convert(source, context, id, existing);

            //Migrating from < 3.6.0 so we can assume that certificate is Base64
            // A <3.6.0 configuration does not have certificate data (type was different)
            if (certificateConfiguration.CertificateData == null)
            {
                certificateConfiguration.ChangeX509Certificate(CertificateEncoder.FromBase64String(source.DecryptAsBase64("CertificateBytes")));
            }

            // Same thumbprint means the same certificate, so the destination copy is kept.
            if (existing != null && certificateConfiguration.Thumbprint == existing.Thumbprint)
            {
                return existing;
            }

            return certificateConfiguration;
        }
    }
}
