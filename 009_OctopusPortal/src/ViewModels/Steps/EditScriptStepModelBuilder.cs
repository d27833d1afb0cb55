/*
 * Builds the script-step edit form model. CreateFrom copies a saved ScriptStep's name, script and
 * destination roles, CreateNew passes no step, and Rebuild adds the project details and the role
 * choices.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;
using Octopus.Core.Model.Security;
using Octopus.Core.Indexes;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditScriptStepModelBuilder
    {
        readonly IDocumentSession session;

        public EditScriptStepModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditScriptStepModel CreateFrom(Project project, ScriptStep step)
        {
            var model = new EditScriptStepModel();

            if (step != null)
            {
                model.Id = step.Id;
                model.Name = step.Name;
                model.Script = step.Script;
                model.SelectedRoles = step.DestinationRoles.Clone();
            }

            // Rebuild takes the project first and the model second, the reverse of the other step
            // builders.
            Rebuild(project, model);

            return model;
        }

        public EditScriptStepModel CreateNew(Project project)
        {
            return CreateFrom(project, null);
        }

        public EditScriptStepModel Rebuild(Project project, EditScriptStepModel model)
        {
            model.Slug = project.Slug;
            model.Project = ProjectResource.CreateFrom(project);
            // A null role set becomes empty so that Union and Contains below work on a collection.
            model.SelectedRoles = model.SelectedRoles ?? new DocumentReferenceCollection();
            // Roles in use and chosen roles are merged and deduplicated ignoring case. For
            // example, in-use "web" and "db" plus chosen "app" list web, db and app, with only app
            // selected.
            model.AvailableRoles = session.Query<RolesInUse.Result, RolesInUse>().WaitForAges().FetchAll().Select(r => r.Role).Union(model.SelectedRoles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(r => new System.Web.Mvc.SelectListItem { Text = r, Value = r, Selected = model.SelectedRoles.Contains(r) }).ToList();
            return model;
        }
    }
}
