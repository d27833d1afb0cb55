/*
 * Checks that building a project's template values with a value-status filter of "default" keeps
 * only the variables whose value falls back to the template's default. The test sets up one
 * project with two templates and one tenant connected to it in one environment. It adds an
 * environment map and a tenant-variable lookup with no entries, and passes all of this with the
 * request to the builder.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Projects.Bff;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;

namespace Octopus.Tests.Core.Projects;

public class ProjectTemplateValuesBuilderTests
{
    static readonly SpaceId Space = new("Spaces-1");

    [Fact]
    public void Filtering_by_the_default_status_returns_only_values_that_fall_back_to_the_template_default()
    {
        var projectId = new ProjectId("Projects-1");
        var environmentId = new DeploymentEnvironmentId("Environments-1");
        var project = new Project(Space, projectId, "Web", "ProjectGroups-1", "Lifecycles-1");
        // Region has a default value and ApiKey has none, so only Region can resolve to its
        // template default.
        project.ChangeTemplates([
            new ActionTemplateParameter("Region") { Id = "Templates-1", DefaultValue = new Octopus.Variables.PropertyValue("eu") },
            new ActionTemplateParameter("ApiKey") { Id = "Templates-2" }
        ]);
        var tenant = new Tenant(Space, new TenantId("Tenants-1"), "Acme", "acme");
        tenant.ConnectProject(projectId, [environmentId]);
        // The tenant-variable lookup is empty, so no tenant sets its own value for either
        // template.
        var data = new ProjectTemplateValuesForProjectBffResponseData(project, [tenant],
            new Dictionary<DeploymentEnvironmentId, StaticDeploymentEnvironment> { [environmentId] = new(Space, environmentId, "Production", "production") },
            new TenantVariablesLookup(Array.Empty<TenantVariable>()), new Dictionary<TenantId, string>());

        var values = ProjectTemplateValuesBuilder.Build(new GetProjectTemplateValuesForProjectBffRequest(Space, projectId) { FilterByValueStatus = "default", Take = 30 }, data);

        // Of the two templates only Region has a default, so exactly one variable survives the
        // filter and the filtered count agrees with it.
        Assert.Equal("default", Assert.Single(values.Variables).ValueStatus);
        Assert.Equal(1, values.FilteredValuesCount);
    }
}
