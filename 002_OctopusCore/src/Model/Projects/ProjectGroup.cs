/*
 * Aggregate for a named group of projects within a space, holding name, description, slug and
 * space. Name and slug are each unique per space through the UniqueConstraint attributes. The
 * generator attributes tie the class to its ProjectGroupExport and ProjectGroupAudit snapshots,
 * with LastModified left out of export. Its id, name and slug are also published as special
 * variables through ContributeVariables.
 */
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    [System.ComponentModel.DisplayName("Project Group")]
    [UniqueConstraint("ProjectGroupUniqueNamePerSpace", "A project group with this name already exists. Please choose a different name.", new[] { nameof(ProjectGroup.Name), nameof(ProjectGroup.SpaceId) })]
    [UniqueConstraint("ProjectGroupSlugUniquePerSpace", "A project group with this slug already exists. Please choose a different slug.", new[] { nameof(ProjectGroup.Slug), nameof(ProjectGroup.SpaceId) })]
    [System.ComponentModel.DataAnnotations.Schema.Table("ProjectGroup")]
    [GenerateIAuditable]
    [GenerateIExportable(IgnoreProperties = new[] { nameof(LastModified) })]
    public partial class ProjectGroup : Aggregate, Octopus.Data.Model.IDocument, ICanChangeSlug, ICanBeFullTableCached, IHaveDataVersion, IContributeVariables, ICanChangeSpace, IMayHaveSpace, ICanBeFullTableCached<string>,
        IExportable<ProjectGroup, ProjectGroupExport>, IAuditable<ProjectGroupAudit>
    {
        // Creates a group with no description and no data version, delegating to the protected
        // constructor.
        public ProjectGroup(string id, SpaceId spaceId, string name, string slug) : this(id, spaceId, name, null, slug, null)
        {
        }

        protected ProjectGroup(string id, SpaceId spaceId, string name, string? description, string slug, byte[]? dataVersion)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            Description = description;
            DataVersion = dataVersion;
            // The slug goes through ChangeSlug so it is checked on creation too; the name is
            // stored as given, untrimmed, unlike ChangeName.
            ChangeSlug(slug);
        }

        public string Id { get; }
        public string Name { get; private set; }
        public string? Description { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string Slug { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void ChangeDescription(string? description)
        {
            // Trims surrounding whitespace and keeps null, so "  Web apps " becomes "Web apps".
            Description = description?.Trim();
        }

        public void ChangeName(string name)
        {
            // Unlike ChangeDescription, a null name is not allowed: Trim on null throws
            // NullReferenceException.
            Name = name.Trim();
        }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.ProjectGroup.Id, Id);
            variables.Add(SpecialVariables.ProjectGroup.Name, Name);
            variables.Add(SpecialVariables.ProjectGroup.Slug, Slug);
        }

        public void ChangeSlug(string slug)
        {
            // Slug is assigned only after both Ensure checks return.
            Ensure.IsNotAll(slug, nameof(slug));
            Ensure.SlugIsValid(slug);
            Slug = slug;
        }

        public ProjectGroupAudit Audit() => new ProjectGroupAudit(this);

        public static ProjectGroup Import(ProjectGroupExport other)
        {
            return new ProjectGroup(other);
        }

        // Import sets Slug directly without the ChangeSlug checks and leaves DataVersion unset.
        ProjectGroup(ProjectGroupExport input)
        {
            Id = input.Id;
            Name = input.Name;
            Description = input.Description;
            SpaceId = input.SpaceId;
            Slug = input.Slug;
        }

        public ProjectGroupExport Export()
        {
            return new ProjectGroupExport(this);
        }
    }

    /// <summary>
    /// Read-only audit copy of a group's identifying fields, filled once from a ProjectGroup.
    /// </summary>
    public class ProjectGroupAudit
    {
        public string Id { get; }
        public string Name { get; }
        public string? Description { get; }
        public string Slug { get; }
        public SpaceId SpaceId { get; }

        public ProjectGroupAudit(ProjectGroup input)
        {
            Id = input.Id;
            Name = input.Name;
            Description = input.Description;
            SpaceId = input.SpaceId;
            Slug = input.Slug;
        }
    }
}
