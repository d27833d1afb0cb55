/*
 * Maps the environments and certificate into the list model, ordering the environments by
 * SortOrder.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Areas.Configuration.Models.Certificates;
using Octopus.Portal.Models.Variables;

namespace Octopus.Portal.Models.Environments
{
    public class EnvironmentListModelBuilder
    {
        public EnvironmentListModel CreateFrom(IList<DeploymentEnvironment> environments, Certificate certificate)
        {
            // Sorting happens after mapping, using the mapped SortOrder. The upgrade flag is true
            // when any environment suggests one.
            var model = new EnvironmentListModel
            {
                Certificate = new CertificateModelBuilder().CreateFrom(certificate),
                Environments = environments.Select(e => new EnvironmentModelBuilder().CreateFrom(e)).OrderBy(e => e.SortOrder).ToList(),
                IsUpgradeSuggested = environments.Any(e => e.IsUpgradeSuggested)
            };
            return model;
        }
    }
}
