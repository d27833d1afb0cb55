/*
 * Holds the data for the project list page: projects grouped by project group, plus environments
 * and retention policies.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Projects
{
    public class ProjectGroupModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public IList<ProjectResource> Projects { get; set; }
    }

    public class ProjectListModel
    {
        /// <summary>
        /// The collections start empty and have private setters, so builders fill them with Add
        /// rather than replacing them.
        /// </summary>
        public ProjectListModel()
        {
            Groups = new List<ProjectGroupModel>();
            Environments = new List<EnvironmentResource>();
            RetentionPolicies = new List<RetentionPolicyResource>();
        }

        public IList<ProjectGroupModel> Groups { get; private set; }
        public IList<EnvironmentResource> Environments { get; private set; }
        public IList<RetentionPolicyResource> RetentionPolicies { get; private set; }
    }
}
