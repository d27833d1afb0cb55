/*
 * Builds the environment list page model. Each environment gets details built from the full
 * machine list, and the certificate is converted to its own model.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Areas.Configuration.Models.Certificates;

namespace Octopus.Portal.ViewModels.Environments
{
    public class EnvironmentListModelBuilder
    {
        public EnvironmentListModel CreateFrom(System.Collections.Generic.IList<DeploymentEnvironment> environments, System.Collections.Generic.IList<Machine> machines, Certificate certificate)
        {
            return new EnvironmentListModel
            {
                Certificate = CertificateModel.CreateFrom(certificate),
                Environments = environments
                    .Select(e => new EnvironmentDetailsModelBuilder().CreateFrom(e, machines))
                    .OrderBy(e => e.SortOrder)
                    .ToList(),
                IsUpgradeSuggested = machines.Any(m => m.NeedsUpgrading == true)
            };
        }
    }
}
