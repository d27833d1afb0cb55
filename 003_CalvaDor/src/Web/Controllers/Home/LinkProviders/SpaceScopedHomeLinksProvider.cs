/*
 * Lists, for one space, the links that a space home document exposes, pairing each client-facing
 * name with a route. The method is a lazy iterator, so nothing is built until a caller enumerates
 * it. Each enumeration builds both route sets again and yields the same ninety-five links in the
 * same order. The space home controller walks it once per request and adds every pair to the
 * response's link collection.
 */
using System.Collections.Generic;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Home.LinkProviders;

public static class SpaceScopedHomeLinksProvider
{
    /// <summary>
    /// No link here is conditional, so the output depends only on the space id passed in. A caller
    /// that enumerates twice pays for two passes and gets new ResourceLink objects built from fresh
    /// route sets.
    /// </summary>
    public static IEnumerable<ResourceLink> GetSpaceLinks(SpaceId spaceId)
    {
        // The system route set is needed only for the space search link further down.
        var systemRoutes = Route.Api.ForSystem();
        // Every other link reads from this route set, which is built from the given space id.
        var spaceRoutes = Route.Api.ForSpace(spaceId);
        // Keys are the names the home document carries, and they do not always echo the route
        // member they point at. For example, Dashboard reads Dashboards.Template and
        // LibraryVariables reads LibraryVariableSets.Template, so renaming a route property leaves
        // the key unchanged, while renaming a key changes the link name in the document.
        yield return new("Accounts", spaceRoutes.Accounts.Template);
        yield return new("ActionTemplates", spaceRoutes.ActionTemplates.Template);
        yield return new("ActionTemplatesCategories", spaceRoutes.ActionTemplates.GetCategories);
        yield return new("ActionTemplatesSearch", spaceRoutes.ActionTemplates.Search);
        yield return new("ActionTemplateLogo", spaceRoutes.ActionTemplates.Logo);
        yield return new("ActionTemplateVersionedLogo", spaceRoutes.ActionTemplates.VersionedLogo);
        yield return new("Artifacts", spaceRoutes.Artifacts.Template);
        yield return new("Channels", spaceRoutes.Channels.Template_v1);
        yield return new("Certificates", spaceRoutes.Certificates.Template);
        yield return new("Dashboard", spaceRoutes.Dashboards.Template);
        yield return new("DashboardConfiguration", spaceRoutes.DashboardConfigurations.Template);
        yield return new("DashboardDynamic", spaceRoutes.Dashboards.DynamicTemplate);
        yield return new("DeploymentProcesses", spaceRoutes.DeploymentProcesses.Template);
        yield return new("Deployments", spaceRoutes.Deployments.Template);
        yield return new("DeploymentTargetTags", spaceRoutes.DeploymentTargetTags.Template);
        yield return new("DiscoverMachine", spaceRoutes.Machines.Discover);
        yield return new("DiscoverWorker", spaceRoutes.Workers.Discover);
        yield return new("Environments", spaceRoutes.Environments.Template);
        yield return new("EnvironmentsSummary", spaceRoutes.Environments.Summary);
        yield return new("EnvironmentSortOrder", spaceRoutes.Environments.SortOrder);
        // These two keys carry the full create-API names, which keeps them apart from the
        // Deployments and RunbookRuns links that point at the plain templates.
        yield return new("ExecutionsCreateApiDeploymentCreateV1", spaceRoutes.Deployments.CreateV1);
        yield return new("ExecutionsCreateApiRunbookRunCreateV1", spaceRoutes.RunbookRuns.CreateV1);
        yield return new("Feeds", spaceRoutes.Feeds.Template);
        yield return new("BuiltInFeedStats", spaceRoutes.Feeds.BuiltInStatus);
        // Export and import share the ProjectImportExport route group; only the key names tell
        // these four links apart.
        yield return new("ExportProjects", spaceRoutes.ProjectImportExport.Export);
        yield return new("ImportProjects", spaceRoutes.ProjectImportExport.Import);
        yield return new("ProjectImportFiles", spaceRoutes.ProjectImportExport.ImportFiles);
        yield return new("ProjectImportPreview", spaceRoutes.ProjectImportExport.ImportPreview);
        yield return new("Interruptions", spaceRoutes.Interruptions.Template);
        yield return new("LibraryVariables", spaceRoutes.LibraryVariableSets.Template);
        yield return new("Lifecycles", spaceRoutes.Lifecycles.Template);
        yield return new("LifecyclePreviews", spaceRoutes.Lifecycles.Previews);
        yield return new("MachinePolicies", spaceRoutes.MachinePolicies.Template);
        yield return new("MachinePolicyTemplate", spaceRoutes.MachinePolicies.GetTemplate);
        yield return new("MachineRoles", spaceRoutes.MachineRoles.Index);
        yield return new("MachineShells", spaceRoutes.Machines.Shells);
        yield return new("MachineOperatingSystems", spaceRoutes.Machines.OperatingSystems);
        yield return new("Machines", spaceRoutes.Machines.Template);
        yield return new("Runbooks", spaceRoutes.Runbooks.Template);
        yield return new("RunbookProcesses", spaceRoutes.RunbookProcesses.Template);
        yield return new("RunbookSnapshots", spaceRoutes.RunbookSnapshots.Template);
        yield return new("RunbookRuns", spaceRoutes.RunbookRuns.Template);
        yield return new("BuildInformation", spaceRoutes.BuildInformation.Template);
        yield return new("BuildInformationBulk", spaceRoutes.BuildInformation.Bulk);
        yield return new("Packages", spaceRoutes.Packages.Template);
        yield return new("PackagesBulk", spaceRoutes.Packages.Bulk);
        yield return new("PackageUpload", spaceRoutes.Packages.Upload);
        yield return new("PackageDeltaSignature", spaceRoutes.Packages.DeltaSignature);
        yield return new("PackageDeltaUpload", spaceRoutes.Packages.Delta);
        yield return new("PackageNotesList", spaceRoutes.Packages.NotesList);
        yield return new("ProjectGroups", spaceRoutes.ProjectGroups.Template);
        yield return new("Projects", spaceRoutes.Projects.Template);
        yield return new("ProjectsExperimentalSummaries", spaceRoutes.Projects.ExperimentalSummaries);
        yield return new("ProjectTriggers", spaceRoutes.ProjectTriggers.Template);
        yield return new("ProjectPulse", spaceRoutes.Projects.Pulse);
        yield return new("Proxies", spaceRoutes.Proxies.Template);
        yield return new("Releases", spaceRoutes.Releases.Template);
        yield return new("ReleasesCreateApiReleaseCreateV1", spaceRoutes.Releases.Create);
        // This is the only key that contains a slash, and it is still a single link name, not a
        // path of two keys.
        yield return new("Reporting/DeploymentsCountedByWeek", spaceRoutes.Reporting.DeploymentsCountedByWeekTemplate);
        yield return new("Subscriptions", spaceRoutes.Subscriptions.Template);
        yield return new("TagSets", spaceRoutes.TagSets.Template);
        yield return new("TagSetSortOrder", spaceRoutes.TagSets.SortOrder);
        yield return new("TemplatedDeploymentProcesses", spaceRoutes.TemplatedProjects.DeploymentProcess);
        yield return new("Tenants", spaceRoutes.Tenants.Template);
        yield return new("TenantsStatus", spaceRoutes.Tenants.Status);
        yield return new("TenantVariables", spaceRoutes.TenantVariables.Template);
        yield return new("TenantTagTest", spaceRoutes.Tenants.TenantTagTest);
        yield return new("TenantsMissingVariables", spaceRoutes.Tenants.MissingVariables);
        yield return new("UserOnboarding", spaceRoutes.UserOnboarding.Template);
        yield return new("Variables", spaceRoutes.Variables.Template);
        yield return new("VariableNames", spaceRoutes.Variables.Names);
        yield return new("VariablePreview", spaceRoutes.Variables.Preview);
        yield return new("VersionRuleTest", spaceRoutes.Channels.VersionRuleTest);
        yield return new("WorkerPools", spaceRoutes.WorkerPools.Template);
        yield return new("WorkerPoolsSummary", spaceRoutes.WorkerPools.Summary);
        yield return new("Workers", spaceRoutes.Workers.Template);
        yield return new("WorkerShells", spaceRoutes.Workers.Shells);
        yield return new("WorkerOperatingSystems", spaceRoutes.Workers.OperatingSystems);
        yield return new("WorkerPoolsSortOrder", spaceRoutes.WorkerPools.SortOrder);
        yield return new("WorkerPoolsSupportedTypes", spaceRoutes.WorkerPools.SupportedPoolTypes);
        yield return new("WorkerPoolsDynamicWorkerTypes", spaceRoutes.WorkerPools.DynamicWorkerTypes);
        yield return new("GitCredentials", spaceRoutes.GitCredentials.Template);
        // SpaceSearch is the only link drawn from the system routes, so it does not depend on the
        // space id passed in.
        yield return new("SpaceSearch", systemRoutes.Spaces.Search);
        yield return new("InsightsReports", spaceRoutes.InsightsReports.Template);
        // Four of the six observability names have a Tenanted partner that reads its own route;
        // ContainerLogs and ResourceEvents have none.
        yield return new("LiveStatus", spaceRoutes.Observability.LiveStatus);
        yield return new("TenantedLiveStatus", spaceRoutes.Observability.TenantedLiveStatus);
        yield return new("ContainerLogs", spaceRoutes.Observability.ContainerLogs);
        yield return new("ArgoCDContainerLogs", spaceRoutes.Observability.ArgoCDContainerLogs);
        yield return new("TenantedArgoCDContainerLogs", spaceRoutes.Observability.TenantedArgoCDContainerLogs);
        yield return new("ResourceEvents", spaceRoutes.Observability.ResourceEvents);
        yield return new("KubernetesResource", spaceRoutes.Observability.KubernetesResource);
        yield return new("TenantedKubernetesResource", spaceRoutes.Observability.TenantedKubernetesResource);
        yield return new("KubernetesResourceManifest", spaceRoutes.Observability.KubernetesResourceManifest);
        yield return new("TenantedKubernetesResourceManifest", spaceRoutes.Observability.TenantedKubernetesResourceManifest);
        // This is the last of the ninety-five links, and the iterator finishes after yielding it.
        yield return new("KubernetesMonitors", spaceRoutes.KubernetesMonitors.Template);
    }
}
