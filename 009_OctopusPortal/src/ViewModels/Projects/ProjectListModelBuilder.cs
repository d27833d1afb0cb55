/*
 * Turns raw groups, projects, environments and retention policies into a ProjectListModel sorted
 * for display, with each group's projects rendered using the user's preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Projects
{
    public class ProjectListModelBuilder
    {
        public ProjectListModel CreateFrom(IList<ProjectGroup> groups, IList<Project> projects, IList<DeploymentEnvironment> environments, IList<RetentionPolicy> retentionPolicies, UserPreferences preferences)
        {
            var model = new ProjectListModel();
            // Ordering on IsDefault puts non-default groups first, because false sorts before
            // true, and the default group last, then sorts by name.
            foreach (var g in groups.OrderBy(o => o.IsDefault).ThenBy(g => g.Name))
            {
                var groupModel = new ProjectGroupModel {Id = g.Id, Name = g.Name, IsDefault = g.IsDefault};
                // Projects are matched to their group id case-insensitively; a project whose group
                // id matches no group appears in none.
                groupModel.Projects = projects.Where(p => String.Equals(p.ProjectGroupId, groupModel.Id, StringComparison.OrdinalIgnoreCase)).Select(p => ProjectResource.CreateFrom(p, preferences)).OrderBy(p => p.Name).ToList();
                model.Groups.Add(groupModel);
            }
            model.Environments.AddRange(environments.OrderBy(e => e.SortOrder).ThenBy(e => e.Name).Select(EnvironmentResource.CreateFrom));
            // Editable policies come before read-only ones, then are sorted by name.
            model.RetentionPolicies.AddRange(retentionPolicies.OrderBy(e => e.IsReadOnly).ThenBy(e => e.Name).Select(RetentionPolicyResource.CreateFrom));
            return model;
        }
    }
}
