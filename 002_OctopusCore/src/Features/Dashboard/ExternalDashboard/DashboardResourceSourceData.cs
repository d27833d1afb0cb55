using System.Collections.Generic;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Dashboard.ExternalDashboard;

#if DATA_LAYER_ONLY
  internal
#else
public
#endif
    record DashboardResourceSourceData
    (
        IReadOnlyList<(Project Project, ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds)> ProjectsWithEnvironmentIds,
        IReadOnlyList<StaticDeploymentEnvironment> Environments,
        IReadOnlyList<(ProjectGroup ProjectGroup, ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds)> ProjectGroupsWithEnvironmentIds,
        IReadOnlyList<(Model.Tenants.Tenant Tenant, ReferenceCollection Projects)> Tenants,
        IReadOnlyList<DashboardItem> DashboardItems
    );
