/*
 * Maps Project documents and caps the lengths of name, slug and variable set id. The variable set,
 * deployment process and clone-source ids are nullable, and names and slugs must each be unique
 * per space.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.Support.Projects;

namespace Octopus.Core.Model.Projects
{
    public class ProjectMap : DocumentMap<Project>
    {
        public ProjectMap()
        {
            Column(m => m.Name).WithMaxLength(DocumentFieldKeys.MaxNameLength);
            // The slug may be ten characters longer than the name limit allows.
            Column(m => m.Slug).WithMaxLength(DocumentFieldKeys.MaxNameLength + 10);
            Column(m => m.IsDisabled);
            Column(m => m.VariableSetId).WithMaxLength(DocumentFieldKeys.MaxVariableSetIdLength).Nullable();
            Column(m => m.DeploymentProcessId).Nullable();
            Column(m => m.ProjectGroupId);
            Column(m => m.LifecycleId);
            Column(m => m.AutoCreateRelease);
            Column(m => m.IncludedLibraryVariableSetIds);
            Column(m => m.DiscreteChannelRelease);
            Column(m => m.ClonedFromProjectId).Nullable();
            Column(m => m.SpaceId);

            // These are two separate rules, so two projects with different names can still clash
            // if they share a slug in the same space.
            Unique("ProjectNameUniquePerSpace", new[] {"Name", "SpaceId"}, "A project with this name already exists. Please choose a different name.");
            Unique("ProjectSlugUniquePerSpace", new[] {"Slug", "SpaceId"}, "A project with this slug already exists. The slug is generated from the project name. Please choose a different name.");
        }
    }
}
