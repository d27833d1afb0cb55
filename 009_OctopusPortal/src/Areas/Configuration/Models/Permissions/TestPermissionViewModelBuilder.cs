/*
 * Fills the option lists of the permission test form from the document session and from
 * PermissionTypeMap. Create starts from an empty model. Rebuild refills a posted model, so the
 * lists are rebuilt around the values the user already chose. Each list passes the matching posted
 * id or type name to WithSelection. Projects are ordered by name in memory, environments by their
 * SortOrder, and users by username inside the query.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Extensions;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class TestPermissionViewModelBuilder
    {
        readonly IDocumentSession session;

        public TestPermissionViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public TestPermissionViewModel Create()
        {
            var model = new TestPermissionViewModel();
            AddReferenceData(model);
            return model;
        }

        public TestPermissionViewModel Rebuild(TestPermissionViewModel model)
        {
            AddReferenceData(model);
            return model;
        }

        void AddReferenceData(TestPermissionViewModel model)
        {
            // ToList runs the query before the projection and ordering, so those steps run in
            // memory.
            model.Projects = session.Query<Project>()
                .ToList()
                .Select(p => new {AId = p.Id, AName = p.Name})
                .Select(x => new SelectListItem {Value = x.AId, Text = x.AName})
                .OrderBy(o => o.Text)
                .WithSelection(model.ProjectId)
                .ToList();

            model.Environments = session.Query<DeploymentEnvironment>()
                .ToList()
                .Select(e => new {AId = e.Id, AName = e.Name, ASort = e.SortOrder})
                .OrderBy(e => e.ASort)
                .Select(x => new SelectListItem {Value = x.AId, Text = x.AName})
                .WithSelection(model.EnvironmentId)
                .ToList();

            // This ordering is applied in the query, before ToList, unlike the project and
            // environment lists.
            model.Users = session.Query<User>().OrderBy(u => u.Username)
                .ToList()
                .Select(g => new {AId = g.Id, AName = g.Username})
                .Select(g => new SelectListItem {Value = g.AId, Text = g.AName})
                .WithSelection(model.UserId)
                .ToList();

            // Leaves AllPermission out, matching on its simple type name, which is the Value that
            // GetPermissionNames produces.
            model.PermissionTypes = PermissionTypeMap.GetPermissionNames()
                .Where(p => p.Value != typeof(AllPermission).Name)
                .WithSelection(model.PermissionType)
                .ToList();
        }
    }
}
