/*
 * Collects latest successful deployments, projects and auto-deploy machines through chained With
 * calls, then Build turns them into auto-deploy items keyed by project, environment, tenant and
 * release. Items come from two sources: each project's release overrides, matched to a latest
 * deployment when one has the same ids, and latest deployments whose project was supplied. Build
 * then asks the injected filter which project triggers and which machines apply to each item. All
 * With calls must come before Build, because Build reads the collected sets at that moment and
 * creates fresh items on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class AutoDeployItemBuilder
    {
        /// <summary>
        /// Inputs accumulate across repeated With calls, and because these are sets, passing the
        /// same instance twice does not add a second entry.
        /// </summary>
        readonly ISet<Deployment> latestSuccessfulDeployments = new HashSet<Deployment>();
        readonly ISet<Project> projects = new HashSet<Project>();
        readonly ISet<AutoDeployMachine> autoDeployMachines = new HashSet<AutoDeployMachine>();
        readonly IAutoDeployFilter autoDeployFilter;

        public AutoDeployItemBuilder(IAutoDeployFilter autoDeployFilter)
        {
            this.autoDeployFilter = autoDeployFilter;
        }

        public AutoDeployItemBuilder WithLatestSuccessfulDeployment(IReadOnlyList<Deployment> latestDeployments)
        {
            latestSuccessfulDeployments.AddRangeUnique(latestDeployments);
            return this;
        }

        public AutoDeployItemBuilder WithProjects(IReadOnlyList<Project> projects)
        {
            this.projects.AddRangeUnique(projects);
            return this;
        }

        public AutoDeployItemBuilder WithMachines(IReadOnlyList<AutoDeployMachine> autoDeployMachines)
        {
            this.autoDeployMachines.AddRangeUnique(autoDeployMachines);
            return this;
        }

        /// <summary>
        /// Lazily yields one item per override of every project, so the lookups run only when the
        /// result is enumerated. The deployment id is that of a matching latest deployment, or null
        /// when none matches.
        /// </summary>
        IEnumerable<AutoDeployItem> GetAutoDeployOverrides(IEnumerable<Project> projects)
        {
            var autoDeployReleaseOverrides = projects
                .SelectMany(project => project.AutoDeployReleaseOverrides,
                    (project, releaseOverride) => new { project, releaseOverride });

            foreach (var autoDeployReleaseOverride in autoDeployReleaseOverrides)
            {
                var deployment = GetDashboardItemForOverride(
                    autoDeployReleaseOverride.project.Id,
                    autoDeployReleaseOverride.releaseOverride);

                yield return new AutoDeployItem(
                    autoDeployReleaseOverride.project.Id,
                    autoDeployReleaseOverride.releaseOverride.EnvironmentId,
                    autoDeployReleaseOverride.releaseOverride.TenantId,
                    autoDeployReleaseOverride.releaseOverride.ReleaseId,
                    deployment?.Id,
                    autoDeployReleaseOverride.project.SpaceId);
            }
        }

        /// <summary>
        /// Each machine contributes whatever triggers the filter matches for the item's project and
        /// environment. A machine is attached only if the filter says it applies to the item. The
        /// items are changed in place before the set is returned.
        /// </summary>
        public ISet<AutoDeployItem> Build()
        {
            var autoDeployItems = GetAutoDeployItems();

            foreach (var autoDeployItem in autoDeployItems)
            {
                var triggers = autoDeployMachines.SelectMany(autoDeployMachine => autoDeployFilter.FilterMatchingProjectTriggers(autoDeployItem.Key.ProjectId, autoDeployItem.Key.EnvironmentId, autoDeployMachine));
                autoDeployItem.ProjectTriggers.AddRange(triggers);

                var machines = autoDeployMachines.Where(autoDeployMachine =>
                    autoDeployFilter.IsAutoDeployMachineApplicableToAutoDeployItem(autoDeployMachine, autoDeployItem));
                autoDeployItem.Machines.AddRange(machines);
            }

            return autoDeployItems;
        }

        /// <summary>
        /// Latest deployments are kept only when their project is among the supplied projects, so a
        /// deployment for a project never passed to WithProjects is dropped.
        /// </summary>
        ISet<AutoDeployItem> GetAutoDeployItems()
        {
            var dashBoardItems = latestSuccessfulDeployments
                .Where(d => projects.Any(p => p.Id == d.ProjectId)).Select(dashboardItem =>
                    new AutoDeployItem(
                        dashboardItem.ProjectId,
                        dashboardItem.EnvironmentId,
                        dashboardItem.TenantId,
                        dashboardItem.ReleaseId,
                        dashboardItem.Id,
                        dashboardItem.SpaceId));

            var overridesAutoDeployItems = GetAutoDeployOverrides(projects);

            // Items are de-duplicated by their key, not by reference.
            var autoDeployItems =
                new HashSet<AutoDeployItem>(AutoDeployItem.KeyComparer);

            // Overrides are added before deployments. When both share a key, the set keeps the one
            // added first, so the override's release wins over the latest deployment's.
            autoDeployItems.AddRange(overridesAutoDeployItems);
            autoDeployItems.AddRange(dashBoardItems);
            return autoDeployItems;
        }

        /// <summary>
        /// All four ids must match ordinally, which is case-sensitive. string.Equals treats two
        /// nulls as equal, so an override with no tenant matches an untenanted deployment. Returns
        /// the first match, or null if there is none.
        /// </summary>
        private Deployment GetDashboardItemForOverride(string projectId, AutoDeployReleaseOverride autoDeployReleaseOverride)
        {
            return latestSuccessfulDeployments
                .Where(deployment => string.Equals(deployment.ProjectId, projectId, StringComparison.Ordinal))
                .Where(deployment =>
                    string.Equals(deployment.EnvironmentId, autoDeployReleaseOverride.EnvironmentId,
                        StringComparison.Ordinal))
                .Where(deployment => string.Equals(deployment.TenantId, autoDeployReleaseOverride.TenantId,
                    StringComparison.Ordinal))
                .Where(deployment =>
                    string.Equals(deployment.ReleaseId, autoDeployReleaseOverride.ReleaseId,
                        StringComparison.Ordinal))
                .FirstOrDefault();
        }
    }
}
