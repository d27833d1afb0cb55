/*
 * Contract that builds an AutoDeployMachineFilter from already-loaded lists of projects, tenants,
 * lifecycles, static environments and channels. The call is synchronous but still accepts a
 * cancellation token.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IAutoDeployMachineFilterFactory
{
    AutoDeployMachineFilter Create(
        IReadOnlyList<Project> projects,
        IReadOnlyList<Tenant> tenants,
        IReadOnlyList<Lifecycle> lifecycles,
        IReadOnlyList<StaticDeploymentEnvironment> environments,
        IReadOnlyList<Channel> channels,
        CancellationToken cancellationToken);
}
