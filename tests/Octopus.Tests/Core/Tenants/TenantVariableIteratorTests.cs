/*
 * Checks which library variable set templates the tenant variable iterator reports as missing for
 * a tenant. The tenant is connected to two projects, each in one environment. A project counts
 * only if it is both connected and includes the library set. The tenant has no variable values at
 * all, so every applicable template is reported as missing. The single expected result means one
 * report for one environment of one project.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.FeatureToggles;

namespace Octopus.Tests.Core.Tenants;

public class TenantVariableIteratorTests
{
    static readonly SpaceId Space = new("Spaces-1");

    /// <summary>
    /// Creates a project in Spaces-1 that includes the given library variable set ids, or none when
    /// no ids are passed.
    /// </summary>
    static Project Project(string id, params string[] libraryVariableSetIds)
    {
        var project = new Project(Space, new ProjectId(id), id, "ProjectGroups-1", "Lifecycles-1");
        project.ChangeIncludedLibraryVariableSetIds(new ReferenceCollection(libraryVariableSetIds));
        return project;
    }

    [Fact]
    public void Library_templates_are_reported_once_per_environment_of_each_connected_project_that_includes_the_set()
    {
        var libraryVariableSet = new LibraryVariableSet(Space, "Common", new LibraryVariableSetId("LibraryVariableSets-1"));
        libraryVariableSet.ChangeTemplates([new ActionTemplateParameter("Name") { Id = "Templates-1" }]);
        var tenant = new Tenant(Space, new TenantId("Tenants-1"), "Tenant", "tenant");
        var connection = new AccessibleTenantProjectEnvironment
        {
            Tenant = tenant,
            ProjectEnvironments = new Dictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>
            {
                [new ProjectId("Projects-2")] = new[] { new DeploymentEnvironmentId("Environments-1") }.ToReadOnlyReferenceCollection(),
                [new ProjectId("Projects-3")] = new[] { new DeploymentEnvironmentId("Environments-2") }.ToReadOnlyReferenceCollection()
            }
        };
        // Projects-1 includes the set but the tenant is not connected to it; Projects-3 is connected but does not include the set.
        var projects = new[] { Project("Projects-1", "LibraryVariableSets-1"), Project("Projects-2", "LibraryVariableSets-1"), Project("Projects-3") };
        // The variable map gives Tenants-1 an empty list, so no template has a value. The feature
        // toggle is built over a substituted toggle source.
        var iterator = new TenantVariableIterator(projects, [connection], [libraryVariableSet],
            new Dictionary<TenantId, List<TenantVariable>> { [new TenantId("Tenants-1")] = [] },
            new CommonVariableScopedDeploymentsFeatureToggle(Substitute.For<IInstanceFeatureToggleSource>()));

        var missing = iterator.WhereMissing().ToList();

        var result = Assert.Single(missing);
        // Projects-2 in Environments-1 is the only connected project that includes the set, so
        // exactly one missing entry is expected, and its owner id is the set's id.
        Assert.Equal("LibraryVariableSets-1", result.OwnerId);
    }
}
