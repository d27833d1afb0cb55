/*
 * Holds the data for a list of environments: the environments, a certificate model, and a flag for
 * whether an upgrade is suggested.
 */
using System.Collections.Generic;
using Octopus.Portal.Areas.Configuration.Models.Certificates;

namespace Octopus.Portal.Models.Environments
{
    public class EnvironmentListModel
    {
        public IList<EnvironmentModel> Environments { get; set; }
        public CertificateModel Certificate { get; set; }
        public bool IsUpgradeSuggested { get; set; }
    }
}
