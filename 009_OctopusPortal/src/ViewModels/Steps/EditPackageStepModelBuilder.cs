/*
 * Builds the package-step edit form model. CreateFrom copies a saved PackageStep's roles, feed,
 * package id and name, and Rebuild then loads feeds, environments and machine roles.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;
using Octopus.Core.Indexes;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditPackageStepModelBuilder
    {
        readonly IDocumentSession session;

        public EditPackageStepModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditPackageStepModel CreateFrom(Project project, PackageStep step)
        {
            var model = new EditPackageStepModel();

            if (step != null)
            {
                model.Id = step.Id;
                model.SelectedRoles = new DocumentReferenceCollection(step.DestinationRoles);
                model.FeedId = step.FeedId;
                model.NuGetPackageId = step.NuGetPackageId;
                model.Name = step.Name;
            }

            Rebuild(model, project);

            // Rebuild recreates Feeds with no selection, so CreateFrom applies the step's feed
            // afterwards to the fresh list.
            model.Feeds = model.Feeds.WithSelection(model.FeedId).ToList();

            return model;
        }

        public EditPackageStepModel CreateNew(Project project)
        {
            return CreateFrom(project, null);
        }

        public EditPackageStepModel Rebuild(EditPackageStepModel model, Project project)
        {
            model.Slug = project.Slug;
            model.Project = ProjectResource.CreateFrom(project);
            model.Feeds = session.Query<Feed>().ToList().Select(f => new System.Web.Mvc.SelectListItem { Value = f.Id, Text = f.Name}).ToList();
            model.Environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll();
            // A null role set becomes empty here, so the Union and Contains calls below have a
            // collection to work on.
            model.SelectedRoles = model.SelectedRoles ?? new DocumentReferenceCollection();
            // Roles in use are joined with the chosen ones so that a chosen role stays listed.
            // Distinct ignores case, so in-use "web" and chosen "Web" give one entry, "web".
            model.AvailableRoles = session.Query<RolesInUse.Result, RolesInUse>().WaitForAges().FetchAll().Select(r => r.Role).Union(model.SelectedRoles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(r => new System.Web.Mvc.SelectListItem { Text = r, Value = r, Selected = model.SelectedRoles.Contains(r) }).ToList();

            // For an existing step, the name is taken from the project's saved step with the same
            // Id and replaces any posted name; First throws if no such step exists.
            if (model.IsExisting)
                model.Name = project.Steps.First(s => s.Id == model.Id).Name;
            return model;
        }
    }
}
