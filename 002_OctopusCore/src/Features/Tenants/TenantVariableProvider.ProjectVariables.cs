// The project half of TenantVariableProvider (its partial class calls GetProjectVariableResource beside GetLibraryVariableSetVariableResource): written from that caller and the library half.
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants;

public partial class TenantVariableProvider
{
    /// <summary>
    /// The project's templates and, for each environment the tenant is connected to for this
    /// project and the caller may see, the tenant's values for them.
    /// </summary>
    static TenantVariableResource.Project GetProjectVariableResource(
        Tenant tenant,
        IReadOnlyCollection<TenantVariable> existingValues,
        Project project,
        IReadOnlySet<DeploymentEnvironmentId> accessibleEnvironmentIds)
    {
        var currentProjectValues = existingValues.Where(ev => ev.OwnerId == project.Id).ToList();

        var templateResources = project.Templates.Select(t => t.ToActionTemplateParameterResource()).ToList();

        var values = tenant.GetConnectedEnvironmentIds(project.Id.ToProjectId())
            .Where(accessibleEnvironmentIds.Contains)
            .Distinct()
            .ToDictionary(environmentId => environmentId, environmentId => CreateTemplateValueDictionary(project.Templates, currentProjectValues, environmentId));

        return new TenantVariableResource.Project(project.Id)
        {
            ProjectName = project.Name,
            Templates = templateResources,
            Variables = values
        };
    }
}
