using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// A tenant's variable values as the API shows them: for each connected project the project
/// templates and their values per environment, and for each variable set those projects include
/// the set's templates and their values. The concurrency token changes whenever any of the
/// tenant's values change.
/// </summary>
public class TenantVariableResource : Resource
{
    public TenantId TenantId { get; set; } = default!;

    public string TenantName { get; set; } = string.Empty;

    public SpaceId SpaceId { get; set; } = default!;

    public string ConcurrencyToken { get; set; } = string.Empty;

    public Dictionary<ProjectId, Project> ProjectVariables { get; set; } = new();

    /// <summary>
    /// Keyed by the variable set's id.
    /// </summary>
    public Dictionary<string, Library> LibraryVariables { get; set; } = new();

    /// <summary>
    /// One connected project's templates and the tenant's values for them, per environment.
    /// </summary>
    public class Project
    {
        public Project(string projectId)
        {
            ProjectId = new ProjectId(projectId);
        }

        public ProjectId ProjectId { get; set; }

        public string ProjectName { get; set; } = string.Empty;

        public List<ActionTemplateParameterResource> Templates { get; set; } = new();

        public Dictionary<DeploymentEnvironmentId, Dictionary<string, PropertyValueResource>> Variables { get; set; } = new();

        public LinkCollection Links { get; set; } = new();
    }

    /// <summary>
    /// One variable set's templates and the tenant's values for them (the same in every
    /// environment).
    /// </summary>
    public class Library
    {
        public Library(string libraryVariableSetId)
        {
            LibraryVariableSetId = libraryVariableSetId;
        }

        public string LibraryVariableSetId { get; set; }

        public string LibraryVariableSetName { get; set; } = string.Empty;

        public List<ActionTemplateParameterResource> Templates { get; set; } = new();

        public Dictionary<string, PropertyValueResource> Variables { get; set; } = new();

        public LinkCollection Links { get; set; } = new();
    }
}
