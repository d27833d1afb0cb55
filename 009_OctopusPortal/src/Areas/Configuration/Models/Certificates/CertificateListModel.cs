/*
 * Bundles the Tentacle and Azure certificates into one list model, so a single view can show both.
 * CreateFrom turns each core certificate into its own CertificateModel.
 */
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Areas.Configuration.Models.Certificates
{
    public class CertificateListModel
    {
        public CertificateModel Azure { get; set; }

        public CertificateModel Tentacle { get; set; }

        /// <summary>
        /// Each argument goes to CertificateModel.CreateFrom on its own, so the two certificates
        /// never affect each other.
        /// </summary>
        public static CertificateListModel CreateFrom(Certificate tentacleCertificate, Certificate azureCertificate)
        {
            return new CertificateListModel
                       {
                           Tentacle = CertificateModel.CreateFrom(tentacleCertificate),
                           Azure = CertificateModel.CreateFrom(azureCertificate)
                       };
        }
    }
}
