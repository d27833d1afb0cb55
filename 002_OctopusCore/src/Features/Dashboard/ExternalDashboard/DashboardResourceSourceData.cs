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
        IReadOnlyList<(Project project, ReferenceCollection<DeploymentEnvironmentId> environmentIds)> ProjectsWithEnvironmentIds,
        IReadOnlyList<StaticDeploymentEnvironment> Environments,
        IReadOnlyList<(ProjectGroup projectGroup, ReferenceCollection<DeploymentEnvironmentId> environmentIds)> ProjectGroupsWithEnvironmentIds,
        IReadOnlyList<(Model.Tenants.Tenant tenant, ReferenceCollection tenantTags)> Tenants,
        IReadOnlyList<DashboardItem> DashboardItems
    );
