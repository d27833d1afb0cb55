/*
 * Holds the variable collection owned by one project template, addressed by an identifier that
 * combines the template slug and a Git ref. The owner id and ProjectTemplateSlug are the same
 * value, and OwnerType is fixed to project templates. The collection is exposed read-only.
 */
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using ProjectTemplateAggregateRootId = CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug;

namespace Octopus.Core.Model.Variables;

/// <summary>
///     Represents the variable information for a project collected
///     together into a single  object.
/// </summary>
[CanBeVersionControlled("variables")]
public class ProjectTemplateVariables : IHaveProjectTemplateSlug, IId<ProjectTemplateVariablesIdentifier>, ICanBePersisted
{
    [OclName("variable")]
    public ReadOnlyVariableCollection Variables
    {
        get;
        set;
    } = new();

    protected ProjectTemplateVariables()
    {
    }

    public ProjectTemplateVariables(ProjectTemplateAggregateRootId templateSlug, ProjectTemplateVariablesIdentifier id, VariableCollection variables = null)
    {
        Id = id;
        OwnerId = templateSlug;
        // A null collection becomes an empty read-only one, so Variables is not null after this
        // constructor runs.
        Variables = variables?.AsReadOnly() ?? new ReadOnlyVariableCollection();
    }

    public ProjectTemplateAggregateRootId ProjectTemplateSlug => OwnerId;

    public ProjectTemplateVariablesIdentifier Id
    {
        get;
        protected internal set;
    }

    public ProjectTemplateAggregateRootId OwnerId
    {
        get;
        private set;
    }

    public VariableSetOwnerType OwnerType => VariableSetOwnerType.ProjectTemplate;

    /// <summary>
    /// Only OwnerId changes here. Id keeps its own slug, so after this call the two slugs can
    /// differ.
    /// </summary>
    public void ChangeOwnerId(ProjectTemplateAggregateRootId ownerId)
    {
        OwnerId = ownerId;
    }
}
