/*
 * Builds the package step edit form model, blank for a new step or filled from an existing
 * PackageStep. Rebuild loads the feed choices and environments from the session and sets the
 * project fields. It can also be applied to a model that was already posted, because it keeps the
 * posted Id, package, feed, description and machine ids.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Models.Projects;

namespace Octopus.Portal.Models.Steps
{
    public class EditPackageStepViewModelBuilder
    {
        private readonly Raven.Client.IDocumentSession session;

        public EditPackageStepViewModelBuilder(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Rebuild runs first, so the feed choices already exist when the selected feed is applied
        /// below.
        /// </summary>
        public EditPackageStepViewModel CreateFrom(Project project, PackageStep step)
        {
            var model = new EditPackageStepViewModel();
            Rebuild(model, project);

            if (step != null)
            {
                model.Id = step.Id;
                model.DestinationMachineIds = step.DestinationMachines.Select(m => m.MachineId).ToArray();
                model.FeedId = step.FeedId;
                model.NuGetPackageId = step.NuGetPackageId;
                // Only an existing step gets its FeedId passed to WithSelection. A new step keeps
                // the plain list from Rebuild.
                model.Feeds = model.Feeds.WithSelection(model.FeedId).ToList();
                model.Description = step.Description;
            }
            return model;
        }

        public EditPackageStepViewModel CreateNew(Project project)
        {
            return CreateFrom(project, null);
        }

        public EditPackageStepViewModel Rebuild(EditPackageStepViewModel model, Project project)
        {
            model.Slug = project.Slug;
            model.Project = new ProjectModelBuilder().CreateFrom(project);
            // ToList runs the query before Select, so the SelectListItem projection is done in
            // memory.
            model.Feeds = session.Query<Feed>().ToList().Select(f => new SelectListItem {Value = f.Id, Text = f.Name}).ToList();
            model.Environments = session.Query<DeploymentEnvironment>().ToList();
            // A null machine list becomes empty, and posted ids are left as they are.
            model.DestinationMachineIds = model.DestinationMachineIds ?? new string[] {};

            return model;
        }
    }
}
