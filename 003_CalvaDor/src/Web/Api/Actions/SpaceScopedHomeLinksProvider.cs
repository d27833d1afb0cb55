/*
 * Lists the space-scoped links of the API home document as key and route-template pairs.
 * SpaceHomeResponder resolves this class inside a space context and copies each yielded link into
 * the space root resource in the order yielded, so the keys here are the names clients look up.
 * The list is a lazy iterator: nothing is built until it is enumerated, and each enumeration
 * rebuilds every link from the routes captured at construction.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Web.Routes;

namespace CalvaDor.Web.Api.Actions
{
    public class SpaceScopedHomeLinksProvider
    {
        // note that provider's constructor is resolved within a space context, so
        // resolved space-scoped resources will pick up the indicated space ids
        
        public SpaceScopedHomeLinksProvider(ApiRoutes routes)
        {
            Routes = routes;
        }

        /// <summary>
        /// Private, and read once per yield, so every link comes from the same ApiRoutes instance
        /// given to the constructor.
        /// </summary>
        ApiRoutes Routes { get; }

        /// <summary>
        /// Restarts from the first link on each enumeration. Callers that need the list after
        /// leaving the space context must materialise it first, as SpaceHomeResponder does with
        /// ToList.
        /// </summary>
        public IEnumerable<ResourceLink> SpaceLinks
        {
            get
            {
                // Keys are the public link names and need not match the route group name; the
                // route side picks a template or an action path from that group.
                yield return new ResourceLink("Accounts", Routes.Accounts.Template);
                yield return new ResourceLink("ActionTemplates", Routes.ActionTemplates.Template);
                // Several keys share one route group: ActionTemplates supplies the list template,
                // a search route and two logo routes.
                yield return new ResourceLink("ActionTemplatesSearch", Routes.ActionTemplates.Search);
                yield return new ResourceLink("ActionTemplateLogo", Routes.ActionTemplates.Logo);
                yield return new ResourceLink("ActionTemplateVersionedLogo", Routes.ActionTemplates.VersionedLogo);
                yield return new ResourceLink("Artifacts", Routes.Artifacts.Template);
                yield return new ResourceLink("Channels", Routes.Channels.Template);
                yield return new ResourceLink("Certificates", Routes.Certificates.Template);
                // The key Dashboard is singular while its route group is Dashboards; clients use
                // the key as written.
                yield return new ResourceLink("Dashboard", Routes.Dashboards.Template);
                yield return new ResourceLink("DashboardConfiguration", Routes.DashboardConfigurations.Template);
                yield return new ResourceLink("DashboardDynamic", Routes.Dashboards.DynamicTemplate);
                yield return new ResourceLink("DeploymentProcesses", Routes.DeploymentProcesses.Template);
                yield return new ResourceLink("Deployments", Routes.Deployments.Template);
                // The two discovery links come from different groups, Machines and Workers, under
                // keys that start with Discover rather than the group name.
                yield return new ResourceLink("DiscoverMachine", Routes.Machines.Discover);
                yield return new ResourceLink("DiscoverWorker", Routes.Workers.Discover);
                yield return new ResourceLink("Environments", Routes.Environments.Template);
                yield return new ResourceLink("EnvironmentsSummary", Routes.Environments.Summary);
                yield return new ResourceLink("EnvironmentSortOrder", Routes.Environments.SortOrder);

                yield return new ResourceLink("Feeds", Routes.Feeds.Template);
                // BuiltInFeedStats points at the Feeds.BuiltInStatus route, so the key and route
                // names differ.
                yield return new ResourceLink("BuiltInFeedStats", Routes.Feeds.BuiltInStatus);
                
                yield return new ResourceLink("Interruptions", Routes.Interruptions.Template);
                // LibraryVariables is backed by the LibraryVariableSets route group.
                yield return new ResourceLink("LibraryVariables", Routes.LibraryVariableSets.Template);
                yield return new ResourceLink("Lifecycles", Routes.Lifecycles.Template);
                yield return new ResourceLink("MachinePolicies", Routes.MachinePolicies.Template);
                yield return new ResourceLink("MachinePolicyTemplate", Routes.MachinePolicies.GetTemplate);
                yield return new ResourceLink("MachineRoles", Routes.MachineRoles.Index);
                yield return new ResourceLink("Machines", Routes.Machines.Template);
                yield return new ResourceLink("Packages", Routes.Packages.Template);
                // Packages contributes six links: the main template, bulk, upload, delta
                // signature, delta upload and notes list.
                yield return new ResourceLink("PackagesBulk", Routes.Packages.Bulk);
                yield return new ResourceLink("PackageUpload", Routes.Packages.Upload);
                yield return new ResourceLink("PackageDeltaSignature", Routes.Packages.DeltaSignature);
                yield return new ResourceLink("PackageDeltaUpload", Routes.Packages.Delta);
                yield return new ResourceLink("PackageNotesList", Routes.Packages.NotesList);

                yield return new ResourceLink("ProjectGroups", Routes.ProjectGroups.Template);
                yield return new ResourceLink("Projects", Routes.Projects.Template);
                yield return new ResourceLink("ProjectTriggers", Routes.ProjectTriggers.Template);
                yield return new ResourceLink("ProjectPulse", Routes.Projects.Pulse);
                yield return new ResourceLink("Proxies", Routes.Proxies.Template);
                yield return new ResourceLink("Releases", Routes.Releases.Template);
                // This key contains a slash and is used exactly as written.
                yield return new ResourceLink("Reporting/DeploymentsCountedByWeek", Routes.Reporting.DeploymentsCountedByWeekTemplate);
                yield return new ResourceLink("ScheduledProjectTriggers", Routes.ScheduledProjectTriggers.Template);
                yield return new ResourceLink("Subscriptions", Routes.Subscriptions.Template);
                yield return new ResourceLink("TagSets", Routes.TagSets.Template);
                yield return new ResourceLink("TagSetSortOrder", Routes.TagSets.SortOrder);
                yield return new ResourceLink("Tenants", Routes.Tenants.Template);
                yield return new ResourceLink("TenantsStatus", Routes.Tenants.Status);
                yield return new ResourceLink("TenantVariables", Routes.TenantVariables.Template);
                yield return new ResourceLink("TenantTagTest", Routes.Tenants.TenantTagTest);
                yield return new ResourceLink("TenantsMissingVariables", Routes.Tenants.MissingVariables);
                yield return new ResourceLink("UserOnboarding", Routes.UserOnboarding.Template);
                yield return new ResourceLink("Variables", Routes.Variables.Template);
                yield return new ResourceLink("VariableNames", Routes.Variables.Names);
                yield return new ResourceLink("VariablePreview", Routes.Variables.Preview);
                yield return new ResourceLink("VariablesNonPrintableChars", Routes.Variables.NonPrintableChars);
                // VersionRuleTest comes from the Channels group, although it sits among the V
                // keys.
                yield return new ResourceLink("VersionRuleTest", Routes.Channels.VersionRuleTest);
                yield return new ResourceLink("WorkerPools", Routes.WorkerPools.Template);
                yield return new ResourceLink("WorkerPoolsSummary", Routes.WorkerPools.Summary);
                yield return new ResourceLink("Workers", Routes.Workers.Template);
                // WorkerPoolsSortOrder follows Workers, so the yield order is not strictly
                // alphabetical; this only affects the order in which links are added.
                yield return new ResourceLink("WorkerPoolsSortOrder", Routes.WorkerPools.SortOrder);
            }
        }
    }
}
