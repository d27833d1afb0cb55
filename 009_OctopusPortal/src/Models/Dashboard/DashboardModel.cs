/*
 * Dashboard view model that holds the environment list passed to its constructor, keeping the same
 * list reference rather than a copy.
 */
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Portal.Models.Dashboard
{
    public class DashboardModel
    {
        public DashboardModel(List<DeploymentEnvironment> environments)
        {
            Environments = environments;
        }

        public List<DeploymentEnvironment> Environments { get; set; }
    }
}
