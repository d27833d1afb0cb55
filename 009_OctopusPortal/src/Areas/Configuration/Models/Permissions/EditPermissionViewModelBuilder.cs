/*
 * Prepares the edit-permission view model from the global permission set loaded through a RavenDB
 * session. CreateFrom finds the permission with the given id, falls back to a new
 * DeploymentCreatePermission, and copies its fields into the model. Rebuild keeps a model's fields
 * as they are. Both then call AddReferenceData, which queries projects, environments and groups
 * and fills the select lists, selecting the items that match the model's current values.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Extensions;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class EditPermissionViewModelBuilder
    {
        private readonly IDocumentSession session;

        public EditPermissionViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditPermissionViewModel CreateFrom(string id)
        {
            var permissions = session.Load<PermissionSet>(PermissionSet.GlobalId);
            // Any id not found in the set gives a fresh DeploymentCreatePermission, so the form
            // still has values to show.
            var matching = permissions.Permissions.FirstOrDefault(p => p.Id == id) ?? new DeploymentCreatePermission();
            
            var model = new EditPermissionViewModel();
            model.Action = matching.Action;
            model.GroupId = matching.GroupId;
            model.Id = matching.Id;
            model.PermissionType = PermissionTypeMap.GetTypeName(matching);
            // Only permission types that implement the environment or project interfaces carry
            // these ids; for all other types both stay null.
            model.EnvironmentId = matching is IRegardingEnvironment ? ((IRegardingEnvironment)matching).EnvironmentId : null;
            model.ProjectId = matching is IRegardingProject ? ((IRegardingProject)matching).ProjectId : null;
            model.PermissionTypeDescription = Permission.GetPermissionInfo(matching).Noun;
            // The set is checked again here, so the fallback permission counts as existing only if
            // its id is present in the set.
            model.IsExisting = permissions.Permissions.Any(p => p.Id == matching.Id);
            model.IsDisabled = matching.IsDisabled;

            AddReferenceData(model);
            return model;
        }

        public EditPermissionViewModel Rebuild(EditPermissionViewModel model)
        {
            AddReferenceData(model);
            return model;
        }

        private void AddReferenceData(EditPermissionViewModel model)
        {
            model.Projects = session.Query<Project>()
                .ToList()
                .Select(p => new SelectListItem {Value = p.Id, Text = p.Name})
                .OrderBy(o => o.Text)
                .WithEmptyItem("(All projects)")
                .WithSelection(model.ProjectId)
                .ToList();

            // Environments are ordered by SortOrder rather than by name. Groups, unlike projects
            // and environments, are ordered inside the query before loading.
            model.Environments = session.Query<DeploymentEnvironment>()
                .ToList()
                .OrderBy(e => e.SortOrder)
                .Select(e => new SelectListItem {Value = e.Id, Text = e.Name})
                .WithEmptyItem("(All environments)")
                .WithSelection(model.EnvironmentId)
                .ToList();

            model.Groups = session.Query<Group>()
                .OrderBy(g => g.Name)
                .ToList()
                .Select(g => new SelectListItem { Value = g.Id, Text = g.Name })
                .WithEmptyItem("(Everyone)")
                .WithSelection(model.GroupId)
                .ToList();

            model.PermissionTypes = PermissionTypeMap.GetPermissionNames().WithSelection(model.PermissionType).ToList();
        }
    }
}
