/*
 * Provides a JSON API over ProjectGroup documents. The read actions list or load groups and their
 * projects as resources, while Add, Edit and Delete first require an Octopus administrator.
 * Deleting a group moves its projects to the default group, so no project keeps the id of a
 * removed group.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors]
    [OctopusAuthorize]
    public class ProjectGroupsController : OctopusController
    {
        readonly IDocumentSession session;

        public ProjectGroupsController(IDocumentSession session)
        {
            this.session = session;
        }

        public JsonNetResult Index(int skip = 0, int take = 1000)
        {
            // Groups are ordered by name before paging, so skip and take step through a consistent
            // order.
            var groups = session.Query<ProjectGroup>().OrderBy(e => e.Name).Skip(skip).Take(take).ToList();
            return JsonNet(groups.Select(ProjectGroupResource.CreateFrom));
        }

        public JsonNetResult Get(string id)
        {
            var group = session.Load<ProjectGroup>(id);
            return JsonNet(ProjectGroupResource.CreateFrom(group));
        }

        [HttpGet]
        public JsonNetResult Projects(string id, int skip = 0, int take = 30)
        {
            var projects = session.Query<Project>().Where(p => p.ProjectGroupId == id)
                .OrderBy(o => o.Name).Skip(skip).Take(take).ToList();
            return JsonNet(projects.Select(ProjectResource.CreateFrom).ToList());
        }

        [HttpPost]
        public JsonNetResult Add(ProjectGroupResource resource)
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();
            // The group is built from the posted name, and then the rest of the resource is copied
            // onto it. It is stored and saved before the created response is built from it.
            var vm = new ProjectGroup(resource.Name);
            resource.ApplyChanges(vm);
            session.Store(vm);
            session.SaveChanges();
            return JsonNetCreated(ProjectGroupResource.CreateFrom(vm));
        }

        [HttpPut]
        public JsonNetResult Edit(ProjectGroupResource resource)
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();
            var vm = session.Load<ProjectGroup>(resource.Id);
            resource.ApplyChanges(vm);
            return JsonNetSuccess(ProjectGroupResource.CreateFrom(vm));
        }

        [HttpDelete]
        public JsonNetResult Delete(string id)
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();
            // The default group is refused whatever the casing of the id, because it is where the
            // projects of deleted groups are moved.
            if (string.Equals(id, ProjectGroup.DefaultId, System.StringComparison.OrdinalIgnoreCase))
                return JsonNetError("The default project group cannot be deleted.");
            var vm = session.Load<ProjectGroup>(id);
            session.Delete(vm);
            // Every project pointing at the deleted group, compared without regard to case, is
            // moved to the default group.
            foreach (var project in session.Query<Project>().FetchAll())
            {
                if (string.Equals(project.ProjectGroupId, id, System.StringComparison.OrdinalIgnoreCase))
                    project.ProjectGroupId = ProjectGroup.DefaultId;
            }
            return JsonNetDeleted();
        }
    }
}
