/*
 * Builds release view models and saves release edits through a RavenDB document session.
 * EditReleaseViewModelBuilder.CreateFrom copies fields from a release found by version, then calls
 * Rebuild. Rebuild reloads the release by the model's Id, checks it belongs to the project, and
 * fills the lookup lists. Because Rebuild reuses package versions already on the model, it can
 * refill a model that came back from a form. ReleaseDetailsModelBuilder gathers environments,
 * feeds, deployments with their tasks, packages and variables for one release. SaveReleaseCommand
 * checks permission and project state, then either builds a new release or edits a loaded one, and
 * stores an event beside it.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Builders;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Areas.Configuration.Models.Feeds;
using Octopus.Portal.Extensions;
using Octopus.Portal.Infrastructure.ProjectDocumentStore;
using Octopus.Portal.Models;
using Raven.Client;
using System.Collections.Generic;
using Octopus.Portal.ViewModels.Deployments;
using Octopus.Portal.ViewModels.Shared;

namespace Octopus.Portal.ViewModels.Releases
{
    public class EditReleaseViewModelBuilder
    {
        readonly IDocumentSession session;

        public EditReleaseViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// A null version skips the lookup, so Rebuild sees no Id and uses the project's current
        /// steps with CanChangeVersion true.
        /// </summary>
        public EditReleaseViewModel CreateNew(Project project)
        {
            return CreateFrom(project, null);
        }

        public EditReleaseViewModel CreateFrom(Project project, string releaseVersion)
        {
            var model = new EditReleaseViewModel { Slug = project.Slug };

            // When no release matches, Id stays unset and Rebuild treats the model as a new
            // release.
            var release = string.IsNullOrWhiteSpace(releaseVersion) ? null : session.LoadReleaseByVersion(project.Id, releaseVersion);
            if (release != null)
            {
                model.Id = release.Id;
                model.Version = release.Version;
                // Once a release has been deployed, it can no longer be deleted or given a new
                // version.
                model.CanDelete = !release.HasBeenDeployed;
                model.CanChangeVersion = !release.HasBeenDeployed;
                model.ReleaseNotes = release.ReleaseNotes;
            }

            Rebuild(model, project);
            return model;
        }

        public EditReleaseViewModel Rebuild(EditReleaseViewModel model, Project project)
        {
            var release = string.IsNullOrWhiteSpace(model.Id) ? null : session.Load<Release>(model.Id);
            // A release from another project is discarded, so the model falls back to the
            // project's steps and does not take that release's version.
            if (release != null && release.ProjectId != project.Id)
                release = null;
            var steps = project.Steps;
            if (release != null)
            {
                model.CanDelete = !release.HasBeenDeployed;
                model.CanChangeVersion = !release.HasBeenDeployed;
                model.ReadOnlyVersion = release.Version;
                // An existing release shows its own stored steps rather than the project's current
                // ones.
                steps = release.Steps;
            }
            else
            {
                model.CanChangeVersion = true;
            }

            var stepBuilder = new StepModelBuilder();
            var feeds = session.Query<Feed>().ToList();
            var environments = session.Query<DeploymentEnvironment>().ToList();
            // This is the newest release of the project by Assembled time; LastVersion stays null
            // when the project has none.
            var lastRelease =
                session.Query<Release>()
                    .Where(r => r.ProjectId == project.Id)
                    .OrderByDescending(r => r.Assembled)
                    .FirstOrDefault();
            // Versions already on the model are kept, so posted values survive a rebuild.
            // Otherwise versions are keyed by step Id, and ToDictionary throws if two package
            // steps share an Id.
            model.PackageVersions = model.PackageVersions ?? steps.OfType<IPackageStep>().ToDictionary(s => s.Id, s => s.NuGetPackageVersion);
            model.Project = ProjectResource.CreateFrom(project);
            model.Feeds = feeds.Select(f => new FeedModelBuilder().CreateFrom(f)).ToList();
            model.LastVersion = lastRelease == null ? null : lastRelease.Version;
            // Every step is converted, and OfType then drops any model that is not a package step.
            model.PackageSteps = steps.Select(s => stepBuilder.CreateFrom(s, feeds, environments)).OfType<IPackageStepModel>().ToList();

            return model;
        }
    }
}

namespace Octopus.Portal.ViewModels.Releases
{
    public class IndexModel
    {
        public ProjectResource Project { get; set; }
        public PagedResult<ReleaseAndDeploymentsModel> Releases { get; set; }
        public IList<EnvironmentResource> Environments { get; set; }
    }

    public class IndexModelBuilder
    {
        readonly IDocumentSession session;

        public IndexModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }
    }
}

namespace Octopus.Portal.ViewModels.Releases
{
    public class ReleaseAndDeploymentsModel
    {
        public ReleaseResource Release { get; set; }
        public IList<DeploymentResource> Deployments { get; set; }
    }

    public class ReleaseDetailsModelBuilder
    {
        private readonly IDocumentSession session;
        private readonly IOctopusPrincipal octopusPrincipal;

        public ReleaseDetailsModelBuilder(IDocumentSession session, IOctopusPrincipal octopusPrincipal)
        {
            this.session = session;
            this.octopusPrincipal = octopusPrincipal;
        }

        public ReleaseDetailsModel CreateFrom(Project project, Release release)
        {

            // Environments are ordered by SortOrder, and that order is used for every list built
            // from them here.
            var environments = session.Query<DeploymentEnvironment>().OrderBy(e => e.SortOrder).ToList();
            var environmentResources = environments.Select(EnvironmentResource.CreateFrom).ToList();
            var feeds = session.Query<Feed>().ToList();

            var releaseId = release.Id;

            // Include makes Raven load the referenced task documents with this query, so the
            // Load<Task> call per deployment below is answered from the session. Deployments are
            // listed newest first.
            var deployments =
                session.Query<Deployment>()
                       .Include(d => d.TaskId)
                       .Where(d => d.ReleaseId == releaseId)
                       .OrderByDescending(r => r.Created)
                       .ToList();

            return new ReleaseDetailsModel
            {
                Id = release.Id, 
                Project = ProjectResource.CreateFrom(project),
                Release = ReleaseResource.CreateFrom(project, release),
                Deployments =
                    deployments.Select(
                        d =>
                        new DeploymentModelBuilder().CreateFrom(d,
                                                                d.TaskId == null
                                                                    ? null
                                                                    : session.Load<Task>(d.TaskId),
                                                                environmentResources)).ToList(),
                Environments = environments.Select(EnvironmentResource.CreateFrom).ToList(),
                Packages =
                    release.Steps.Select(s => new StepModelBuilder().CreateFrom(s, feeds, environments))
                        .OfType<IPackageStepModel>()
                        .ToList(),
                Variables =
                    release.Variables.Select(v => VariableResource.CreateFrom(project, v, environments, release.Steps, feeds, octopusPrincipal))
                        .OrderBy(v => v.Name)
                        .ThenBy(v => v.Id)
                        .ToList()
            };
        }
    }
}

namespace Octopus.Portal.ViewModels.Releases
{
    public class SaveReleaseCommand
    {
        readonly IDocumentSession session;
        readonly IOctopusPrincipal principal;

        public SaveReleaseCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(EditReleasePostModel model, Project project)
        {
            // Permission is checked before anything is built or stored.
            principal.VerifyAuthorizedFor<ReleaseCreatePermission>(project.Id);
            if (project.IsDisabled) throw new System.InvalidOperationException(
                string.Format(
                    "The project '{0}' is disabled. Please re-enable it from the project settings tab in the Octopus web portal.",
                    project.Name));

            // A missing map is replaced with an empty one, so the Select and ContainsKey calls
            // below never see null.
            model.PackageVersions = model.PackageVersions ?? new Dictionary<string, string>();
            var builder = new ReleaseBuilder(project, model.Version,
                                             model.PackageVersions.Select(p => new PackageStepVersion(p.Key, p.Value)).ToArray());

            // The builder is only used to build a new release; existing releases are edited in
            // place.
            if (!model.IsExisting)
            {
                var release = builder.Build();

                //set the addition info
                release.ReleaseNotes = model.ReleaseNotes;
                // The release is stored first so that Raven assigns release.Id before the event
                // records it.
                session.Store(release);
                session.Store(new ReleaseCreatedEvent(release.Id, project.Id, release.Version, principal.Id));
            }
            else
            {
                var release = session.Load<Release>(model.Id);
                // Editing a release through a project it does not belong to is rejected.
                if (release != null && release.ProjectId != project.Id) throw new System.InvalidOperationException(
                    string.Format(
                        "The release '{0}' does not belong to the project '{1}'.",
                        model.Id,
                        project.Name));
                release.ReleaseNotes = model.ReleaseNotes;
                release.Version = model.Version;
                // Notes and version change even on deployed releases, but package versions are
                // frozen once a deployment exists. Map keys with no matching step are ignored, and
                // steps missing from the map keep their version.
                if (!release.HasBeenDeployed)
                    foreach (var step in release.Steps.OfType<IPackageStep>())
                    {
                        if (model.PackageVersions.ContainsKey(step.Id))
                            step.NuGetPackageVersion = model.PackageVersions[step.Id];
                    }

                // The loaded release is tracked by the session, so it needs no Store call;
                // SaveChanges writes it together with this event.
                session.Store(new ReleaseEditedEvent(release.Id, project.Id, release.Version, principal.Id));
            }

            // One SaveChanges commits the release and its event together.
            session.SaveChanges();
        }
    }
}
