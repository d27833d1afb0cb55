/*
 * Lists, as read-only JSON, the projects that use a lifecycle, either as their own lifecycle or
 * through one of their channels.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure;
using Nevermore;

namespace CalvaDor.Web.Api.Actions
{
    public class LifecycleProjectsAction : CustomActionWithIdResponder<LifecycleProjectsAction>
    {
        static readonly OctopusJsonRegistration<IEnumerable<ProjectResource>> projectRegistration = RegisterReturnedResponse<IEnumerable<ProjectResource>>(HttpStatusCode.OK);
        readonly IRelationalTransaction session;

        protected override Permission ActionLevelPermission => Permission.None;

        public LifecycleProjectsAction(IRelationalTransaction session)
        {
            this.session = session;
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var model = session.LoadRequired<Lifecycle>(id);
            // Channels tied to the lifecycle are fetched with a parameterized SQL filter on
            // LifecycleId, using the loaded model's id.
            var channels = session.Query<Channel>().Where("[LifecycleId] = @lifecycle").Parameter("lifecycle", model.Id).ToList();
            // All projects are loaded in name order and then filtered in memory. A project is kept
            // if its LifecycleId equals the id or if any loaded channel points to it. The name
            // order survives the filter, and a project that matches both ways still appears only
            // once.
            var resource = session.Query<Project>().OrderBy("Name").ToList()
                .Where(
                    project => project.LifecycleId == id
                        || channels.Exists(channel => channel.ProjectId == project.Id))
                .ToList()
                .Select(p => ResourceMapper.ConvertTo<ProjectResource>(p, ResourceMapperMode.ReadOnly));
            return projectRegistration.ReturnOctopusJson(this, resource);
        }
    }
}
