/*
 * Builds the permissions index view model for one permission set. It loads the set, plus every
 * environment, project and group, from the document session. It resolves each permission's
 * references against those lists and then numbers the rows in the set's permission order.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Areas.Configuration.Models.Groups;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class IndexModelBuilder
    {
        readonly IDocumentSession session;

        public IndexModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public IndexModel CreateFrom(string permissionSetId)
        {
            var permissionSet = session.Load<PermissionSet>(permissionSetId);
            // These collections are read in full once, and the query below searches them in memory
            // for every permission.
            var environments = session.Query<DeploymentEnvironment>().ToList();
            var projects = session.Query<Project>().ToList();
            var groups = session.Query<Group>().ToList();

            // Only permissions implementing IRegardingProject or IRegardingEnvironment carry those
            // ids, and a blank or unmatched id leaves that resource null. An unknown group id
            // falls back to a new group named (Everyone), and SingleOrDefault throws if two groups
            // share the id.
            IEnumerable<PermissionModel> models =
                from permission in permissionSet.Permissions
                let groupId = permission.GroupId
                let hasProject = permission as IRegardingProject
                let hasEnvironment = permission as IRegardingEnvironment
                let projectId = hasProject == null ? null : hasProject.ProjectId
                let environmentId = hasEnvironment == null ? null : hasEnvironment.EnvironmentId
                let project = string.IsNullOrWhiteSpace(projectId) ? null : projects.FirstOrDefault(p => p.Id == projectId)
                let environment = string.IsNullOrWhiteSpace(environmentId) ? null : environments.FirstOrDefault(p => p.Id == environmentId)
                let projectModel = project == null ? null : ProjectResource.CreateFrom(project)
                let environmentModel = environment == null ? null : EnvironmentResource.CreateFrom(environment)
                let groupModel = GroupModel.CreateFrom(groups.SingleOrDefault(g => g.Id == groupId) ?? new Group("(Everyone)"))
                select PermissionModel.CreateFrom(permission, groupModel, projectModel, environmentModel);

            // The query above is deferred, so without this each enumeration would create fresh
            // models and the priorities assigned below would be lost.
            models = models.ToList();
            // Priorities start at 1, so three permissions get 1, 2 and 3 in set order.
            var priority = 1;
            foreach (var model in models)
            {
                model.Priority = priority;
                priority++;
            }

            return new IndexModel(models.ToList());
        }

        /// <summary>
        /// Returns the given instance unchanged; nothing is reloaded from the session.
        /// </summary>
        public IndexModel Rebuild(IndexModel model)
        {
            return model;
        }
    }
}
