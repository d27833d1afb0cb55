// The project half of GetProjectTenantVariablesBffRequestHandler (its partial class calls GetProjectVariableResource beside GetLibraryVariableSetVariableResource): written from that caller and the library half.
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Projects.Bff;

public partial class GetProjectTenantVariablesBffRequestHandler
{
    /// <summary>
    /// The project's templates and the tenant's values for them: with common variable scoping on,
    /// every value the project owns with all its environment scopes; otherwise, for each
    /// environment the tenant is connected to for this project and the caller may see, the value
    /// scoped to that environment.
    /// </summary>
    private GetProjectTenantVariablesBffResponse.TenantVariableResponse.Project GetProjectVariableResource(
        Tenant tenant, List<TenantVariable> existingValues, Project project, HashSet<DeploymentEnvironmentId> accessibleEnvironmentIds)
    {
        var templates = project.Templates.Select(t => t.ToActionTemplateParameterResource()).ToList();
        var projectValues = existingValues.Where(ev => ev.OwnerId == project.Id).ToList();

        var templateValuesByEnvironment = new Dictionary<DeploymentEnvironmentId, Dictionary<string, PropertyValueResource>>();
        Dictionary<string, GetProjectTenantVariablesBffResponse.TenantProjectVariableBff[]> templateValuesWithScope = new();

        if (commonVariableScopingFeatureToggle.IsEnabled)
        {
            templateValuesWithScope = projectValues.Where(ev => templates.Any(t => t.Id == ev.VariableTemplateId))
                .Select(ev => new GetProjectTenantVariablesBffResponse.TenantProjectVariableBff(
                    project.Id.ToProjectId(), ev.VariableTemplateId, ev.Value.ToResource(),
                    new ProjectVariableScope(ev.VariableScopes.Select(s => s.EnvironmentId).ToReferenceCollection())))
                .GroupBy(ev => ev.TemplateId)
                .ToDictionary(g => g.Key, g => g.ToArray());
        }
        else
        {
            var tenantValueGroups = projectValues.ToLookup(
                v => new VariableTemplateEnvironmentKey(v.VariableTemplateId,
                    v.VariableScopes.Select(vs => vs.EnvironmentId).FirstOrDefault()));

            templateValuesByEnvironment = tenant.GetConnectedEnvironmentIds(project.Id.ToProjectId())
                .Where(accessibleEnvironmentIds.Contains)
                .Distinct()
                .ToDictionary(environmentId => environmentId,
                    environmentId => CreateTemplateValueDictionary(project.Templates, tenantValueGroups, environmentId)!);
        }

        return new GetProjectTenantVariablesBffResponse.TenantVariableResponse.Project(project.Id, project.Name)
        {
            Templates = templates,
            Variables = templateValuesByEnvironment,
            TenantVariables = templateValuesWithScope,
            Links = new LinkCollection()
        };
    }
}
