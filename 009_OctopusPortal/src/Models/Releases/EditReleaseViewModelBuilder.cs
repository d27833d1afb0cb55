/*
 * Builds release edit forms from RavenDB data. CreateNew and CreateFrom seed a model from a
 * project and an optional saved release, then both call Rebuild. Rebuild can also be called again
 * on a posted model to refill the data that is only shown, such as feeds, step models and the
 * latest version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Areas.Configuration.Models.Feeds;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Steps;
using Raven.Client;

namespace Octopus.Portal.Models.Releases
{
    public class EditReleaseViewModelBuilder
    {
        readonly IDocumentSession session;

        public EditReleaseViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditReleaseViewModel CreateNew(Project project)
        {
            return CreateFrom(project, null);
        }

        public EditReleaseViewModel CreateFrom(Project project, string releaseId)
        {
            var model = new EditReleaseViewModel
                            {
                                Slug = project.Slug
                            };
            
			// A blank or unknown release id leaves only Slug set, as for a new release.
			var release = String.IsNullOrWhiteSpace(releaseId) ? null : session.Load<Release>(releaseId);
            if (release != null)
            {
                model.Id = release.Id;
                model.Version = release.Version;
                model.CanDelete = !release.HasBeenDeployed;
                model.CanChangeVersion = !release.HasBeenDeployed;
                model.ReleaseNotes = release.ReleaseNotes;
            }

        	return Rebuild(model, project);
        }

        public EditReleaseViewModel Rebuild(EditReleaseViewModel model, Project project)
        {
            // The release is loaded again by Id, so the flags and steps come from stored data
            // rather than from posted values.
            var release = String.IsNullOrWhiteSpace(model.Id) ? null : session.Load<Release>(model.Id);

            IList<Step> steps = project.Steps;
            if (release != null)
            {
                model.CanDelete = !release.HasBeenDeployed;
                model.CanChangeVersion = !release.HasBeenDeployed;
                model.ReadOnlyVersion = release.Version;
                steps = release.Steps;
            }
			else
            {
                // CanDelete keeps whatever the model already held, which is false for a freshly
                // built model.
                model.CanChangeVersion = true;
            }

		    var stepBuilder = new StepModelBuilder();
			var feeds = session.Query<Feed>().ToList();
            var environments = session.Query<DeploymentEnvironment>().ToList();

            // The project's most recently assembled release, used only for LastVersion. It is null
            // when the project has no releases.
            var lastRelease = (from r in session.Query<Release>()
                               where r.ProjectId == project.Id
                               orderby r.Assembled descending 
                               select r).FirstOrDefault();
            // Posted selections are kept. Only when none were posted are defaults taken from each
            // package step's stored NuGet version, and a duplicate step id would make ToDictionary
            // throw.
            model.PackageVersions = model.PackageVersions ?? steps.OfType<PackageStep>().ToDictionary(s => s.Id, s => s.NuGetPackageVersion);
            model.Project = new ProjectModelBuilder().CreateFrom(project);
            model.Feeds = feeds.Select(f => new FeedModelBuilder().CreateFrom(f)).ToList();
            model.LastVersion = lastRelease == null ? null : lastRelease.Version;
            // Every step is built, then the OfType filter drops all that are not package steps.
            model.PackageSteps = steps.Select(s => stepBuilder.CreateFrom(s, feeds, environments)).OfType<PackageStepModel>().ToList();

            return model;
        }
    }
}
