/*
 * Carries the list of deployment environments for the dashboard view, storing the list it is
 * given.
 */
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Dashboard {
    public class DashboardModel {
        public DashboardModel(List<DeploymentEnvironment> environments) {
            Environments = environments;
        }

        public List<DeploymentEnvironment> Environments { get; set; } 
    }
}
