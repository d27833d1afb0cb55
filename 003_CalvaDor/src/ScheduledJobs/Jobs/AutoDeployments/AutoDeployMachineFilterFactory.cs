/*
 * Builds the composite machine filter used for auto-deployments. It hands the project, tenant,
 * lifecycle, environment and channel lists to six specific filters, each of which checks one
 * condition. The composite accepts a machine only if all six accept it. The tag tester factory
 * given to the constructor goes only to the tenant filter.
 */
using System.Collections.Generic;
using System.Threading;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployMachineFilterFactory : IAutoDeployMachineFilterFactory
    {
        readonly TagTesterFactory tagTesterFactory;

        public AutoDeployMachineFilterFactory(TagTesterFactory tagTesterFactory)
        {
            this.tagTesterFactory = tagTesterFactory;
        }

        public AutoDeployMachineFilter Create(
            IReadOnlyList<Project> projects, 
            IReadOnlyList<Tenant> tenants, 
            IReadOnlyList<Lifecycle> lifecycles,
            IReadOnlyList<StaticDeploymentEnvironment> environments,
            IReadOnlyList<Channel> channels,
            CancellationToken cancellationToken)
        {
            // The composite evaluates filters in this order and stops at the first rejection, so
            // the order sets which filters run and which log entries they write. Cheaper or
            // broader checks placed earlier spare the later ones.
            return new AutoDeployMachineFilter(new List<MachineFilters.AutoDeployMachineFilter>
            {
                new MachineApplicableToEnvironmentMachineFilter(),
                new MachineEnvironmentApplicableToLifecyclesInProjectMachineFilter(projects, lifecycles, environments, channels),
                new ProjectTenantedDeploymentModeMachineFilter(projects),
                new MachineApplicableToTenantMachineFilter(tagTesterFactory, tenants),
                new TenantApplicableToProjectAndEnvironmentMachineFilter(tenants),
                new MachineMatchesProjectTriggerMachineFilter()
            });
        }
    }
}
