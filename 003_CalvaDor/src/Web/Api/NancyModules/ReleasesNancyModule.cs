/*
 * Registers the space-scoped HTTP API for releases: listing, loading, creating, updating and
 * deleting them, plus per-release deployment lists, deployment previews and templates, lifecycle
 * progression, defect tracking and variable snapshot refresh. Every route maps a path to a generic
 * handler from the base module, such as Index, ChildIndex, Load, Create, Modify, CustomAction,
 * CustomQuery or DeleteOnBackground. Each handler is configured fluently with a description and,
 * where needed, validation rules, a SQL filter, default paging and a link template. All routes are
 * wired in the constructor, and each lambda runs per request.
 */
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ReleasesNancyModule : OctopusNancyModule
    {
        /// <summary>
        /// Space scoping is handed to the base module here, whereas the scheduler module passes
        /// RouteScoping.System.
        /// </summary>
        public ReleasesNancyModule() : base(Server.Web.Infrastructure.RouteScoping.Space)
        {
            // No filter is attached, so the list spans releases from every project in the space;
            // "Assembled" is the sort column, and the link template comes from
            // ReleaseRoutes.Index.
            Get["/releases"] = () =>
                Index<Release, ReleaseResource>("Assembled", true)
                    .WithDescription("Lists all of the releases in the supplied Octopus Deploy Space, from all projects. The results will be sorted from most recent to least recent release.")
                    .WithDefaultItemsPerPage()
                    .WithLinkTemplate<IndexResponseDescriptor<Release, ReleaseResource>, ReleaseRoutes>(r => r.Index);

            // {id} names the parent project, and the filter below narrows releases to it;
            // SearchReleasesByVersionRule is attached to this list and to no other route in this
            // module.
            Get["/projects/{id}/releases"] = () =>
                ChildIndex<Project, Release, ProjectResource, ReleaseResource>("Assembled", true)
                    .WithDescription("Lists all of the releases that belong to the given project. Releases will be ordered from most recent to least recent.")
                    .WithRule(new SearchReleasesByVersionRule())
                    .WithFilter((parent, q) => q
                        .Where("[ProjectId] = @projectId")
                        .Parameter("projectId", parent.Id))
                    .WithDefaultItemsPerPage()
                    .WithLinkTemplate<ChildIndexResponseDescriptor<Project, Release, ProjectResource, ReleaseResource>, ProjectRoutes>(r => r.GetReleases);

#pragma warning disable 612
            Get["/projects/{id}/releases/{version}"] = () =>
                CustomAction<ReleaseResource, ReleaseByProjectAndVersionResponder>()
                    .WithDescription("Gets a single release by project ID and version number.");
#pragma warning restore 612

            Get["/releases/{id}"] = () =>
                Load<Release, ReleaseResource>()
                    .WithDescription("Gets a release by ID.");
          
            // The resource type is LifecycleProgressionResource, even though the description text
            // is the same as the deployment-template route below.
            Get["/releases/{id}/progression"] = () =>
                CustomAction<LifecycleProgressionResource, ReleaseLifecycleProgressionAction>()
                    .WithDescription(
                        "Gets all of the information necessary for creating or editing a deployment for this release.");

            Get["/releases/{id}/deployments/template"] = () =>
                CustomAction<DeploymentTemplateResource, DeploymentTemplateAction>()
                    .WithDescription(
                        "Gets all of the information necessary for creating or editing a deployment for this release.");   
            
            // This route and the next share DeploymentPreviewAction and DeploymentPreviewResource;
            // the second only adds a {tenant} segment for a tenanted preview.
            Get["/releases/{id}/deployments/preview/{environment}"] = () =>
                CustomAction<DeploymentPreviewResource, DeploymentPreviewAction>()
                    .WithDescription(
                        "Gets a document that describes what steps will/won't be run during a deployment to a given environment.");

            Get["/releases/{id}/deployments/preview/{environment}/{tenant}"] = () =>
                CustomAction<DeploymentPreviewResource, DeploymentPreviewAction>()
                    .WithDescription(
                        "Gets a document that describes what steps will/won't be run during a deployment to a given environment for the given tenant.");

            // Deployments are sorted on "Created" rather than "Assembled", and the filter binds
            // the release Id as @releaseId in the same way the project filter binds @projectId.
            Get["/releases/{id}/deployments"] = () =>
                ChildIndex<Release, Deployment, ReleaseResource, DeploymentResource>("Created", true)
                    .WithDescription("Lists all of the deployments that belong to the given release. Deployments will be ordered from most recent to least recent.")
                    .WithFilter((parent, q) => q
                        .Where("[ReleaseId] = @releaseId")
                        .Parameter("releaseId", parent.Id))
                    .WithDefaultItemsPerPage()
                    .WithLinkTemplate<ChildIndexResponseDescriptor<Release, Deployment, ReleaseResource, DeploymentResource>, ReleaseRoutes>(r => r.GetDeployments);

            // Eight rules are attached to creation. ApplyDefaultChannelIfMissingRule,
            // ProjectSnapshotWillBeCreatedRule and ReleaseCreationEventWillFire appear only here
            // and not on the update route.
            Post["/releases"] = () =>
                Create<Release, ReleaseResource>()
                    .WithDescription("Creates a new release.")
                    .WithRule(new ReleaseAuditRule())
                    .WithRule(new ApplyDefaultChannelIfMissingRule())
                    .WithRule(new ProjectSnapshotWillBeCreatedRule())
                    .WithRule(new ReleaseNumberValidationRule())
                    .WithRule(new VersionMustBeSelectedForEveryPackageRule())
                    .WithRule(new SelectedPackagesPassChannelRules())
                    .WithRule(new ReleaseCreationEventWillFire())
                    .WithRule(new ReleaseChannelBelongsToProjectRule());

            // Updates share the audit, release number, package version, channel and channel
            // ownership rules with creation. StepsMustBeSupersetOfOriginalRule is attached only to
            // this route.
            Put["/releases/{id}"] = () =>
                Modify<Release, ReleaseResource>()
                    .WithDescription("Updates an existing release.")
                    .WithRule(new ReleaseAuditRule())
                    .WithRule(new StepsMustBeSupersetOfOriginalRule())
                    .WithRule(new ReleaseNumberValidationRule())
                    .WithRule(new VersionMustBeSelectedForEveryPackageRule())
                    .WithRule(new SelectedPackagesPassChannelRules())
                    .WithRule(new ReleaseChannelBelongsToProjectRule());

            // The defect list uses CustomQuery, while recording and resolving defects use
            // CustomAction on POST routes.
            Get["/releases/{id}/defects"] = () =>
                CustomQuery<DefectResource, ListDefectsResponder>()
                    .WithDescription("Gets all defects for a release.")
                    .WithLinkTemplate<CustomQueryResponseDescriptor<ListDefectsResponder>, DefectRoutes>(r => r.Index);

            Post["/releases/{id}/defects"] = () =>
                CustomAction<DefectResource, DefectReportedResponder>()
                    .WithDescription("Record defect in a release.");

            Post["/releases/{id}/defects/resolve"] = () =>
                CustomAction<DefectResource, DefectResolvedResponder>()
                    .WithDescription("Update or resolve defect in a release.");

            // The description requires that the project's deployment process has not changed since
            // the release was created.
            Post["/releases/{id}/snapshot-variables"] = () =>
                CustomAction<ReleaseResource, ReleaseSnapshotVariablesAction>()
                    .WithDescription(
                        "Refresh the variable snapshots associated with the release. The project's deployment process must not have changed since the release was created.");

            // Deletion goes through DeleteOnBackground, and ReleaseAuditRule is the only rule
            // attached to it.
            Delete["/releases/{id}"] = () =>
                DeleteOnBackground<Release, ReleaseResource>()
                    .WithDescription("Deletes an existing release, along with all of the deployments, tasks and other associated resources belonging to the release.")
                    .WithRule(new ReleaseAuditRule());
        }
    }
}
