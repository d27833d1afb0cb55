/*
 * View model for an environment list page, holding environment resources, a certificate model and
 * a flag suggesting an upgrade.
 */
using System.Collections.Generic;
using Octopus.Portal.Areas.Configuration.Models.Certificates;

namespace Octopus.Portal.ViewModels.Environments
{
    public class EnvironmentListModel
    {
        public IList<EnvironmentDetailsResource> Environments { get; set; }
        public CertificateModel Certificate { get; set; }
        public bool IsUpgradeSuggested { get; set; }
    }
}
