/*
 * Carries a certificate's name, thumbprint, signature algorithm and last-modification details as a
 * resource that also meets the named-resource contract.
 */
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Data.Resources;
using Octopus.Diagnostics;

namespace CalvaDor.MessageContracts.Features.Configuration.Certificates
{
    /// <summary>
    /// Certificate details exposed as a named resource.
    /// </summary>
    public class CertificateConfigurationResource : Resource, INamedResource
    {
        public string Name { get; set; }
        public string Thumbprint { get; set; }
        public string SignatureAlgorithm { get; set; }
        public string LastModifiedBy { get; set; }
        /// <summary>
        /// Nullable, so a missing modification time stays null instead of taking a default date.
        /// </summary>
        public DateTimeOffset? LastModifiedOn { get; set; }
    }
}
