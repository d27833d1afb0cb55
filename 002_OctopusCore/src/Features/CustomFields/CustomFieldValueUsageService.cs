/*
 * Finds where custom field values, given as canonical ids, are referenced in a space, and gathers
 * sample names for each kind of document that uses them. FindUsagesForCustomFieldValues handles
 * the ids one at a time, in order. For each id it first appends usages that sit outside projects:
 * tenants, environments, deployment targets, accounts, certificates, insights reports and library
 * variable sets. It then merges project-scoped usages into a dictionary keyed by project id. That
 * dictionary is shared across ids, so a project already found for an earlier id is updated in
 * place rather than loaded and added again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.CustomFields
{
    
    /// <summary>
    /// Read-only lookups over the document stores; it keeps no state between calls except the
    /// injected stores.
    /// </summary>
    public class CustomFieldValueUsageService : ICustomFieldValueUsageService
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<LibraryVariables, VariableSetIdentifier> libraryVariablesDocumentStore;
        private readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        private readonly IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore;
        private readonly IReadOnlyDocumentStore<InsightsReport, Insights.Reports.MessageContracts.InsightsReportId> insightsReportDocumentStore;
        private readonly Octopus.Core.Features.RelatedDocuments.IRelatedDocumentLoader relatedDocumentLoader;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        private readonly IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string> tenantDocumentStore;
        private readonly IDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore;
        /// <summary>
        /// Caps most queries, so the result is a sample rather than a full count; the lists outside
        /// projects grow per id, so two ids can yield up to 6 tenant names.
        /// </summary>
        private const int MaxUsageExamplesToReturn = 3;

        public CustomFieldValueUsageService(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<LibraryVariables, VariableSetIdentifier> libraryVariablesDocumentStore,
            IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore,
            IReadOnlyDocumentStore<InsightsReport, Insights.Reports.MessageContracts.InsightsReportId> insightsReportDocumentStore,
            Octopus.Core.Features.RelatedDocuments.IRelatedDocumentLoader relatedDocumentLoader,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.libraryVariablesDocumentStore = libraryVariablesDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.projectVariablesDocumentStore = projectVariablesDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.accountDocumentStore = accountDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
            this.insightsReportDocumentStore = insightsReportDocumentStore;
            this.relatedDocumentLoader = relatedDocumentLoader;
            this.runbookProcessStore = runbookProcessStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
        }

        /// <summary>
        /// With an empty sequence of ids, this returns a fresh, empty CustomFieldValueUsages; the
        /// ids are processed sequentially, and each project lookup is awaited before the next id
        /// starts.
        /// </summary>
        public async Task<CustomFieldValueUsages> FindUsagesForCustomFieldValues(IEnumerable<string> customFieldValueCanonicalIds, CancellationToken cancellationToken)
        {
            var usagesAcrossAllTags = new CustomFieldValueUsages();

            foreach (var canonicalId in customFieldValueCanonicalIds)
            {
                AddUsagesThatDoNotBelongToAProject(usagesAcrossAllTags, canonicalId);
                await AddProjectUsages(usagesAcrossAllTags.ProjectUsages, canonicalId, cancellationToken);
            }

            return usagesAcrossAllTags;
        }
        
        private void AddUsagesThatDoNotBelongToAProject(CustomFieldValueUsages customFieldValueUsages, string canonicalId)
        {
            // Tenants and environments are matched on the plain Id taken from the canonical id,
            // while targets, accounts, certificates and reports are matched on the full canonical
            // id through their tenant tags.
            var customFieldValueId = canonicalId.ToCustomFieldValueCanonicalId().Id;
            customFieldValueUsages.TenantNames.AddRange(tenantDocumentStore.Query()
                .Where(t=>t.CustomFields.Select(tt => tt.CustomFieldValueId).Contains(customFieldValueId))
                .OrderBy(t => t.Name).Take(MaxUsageExamplesToReturn)
                .Select(d => d.Name));
            
            // The null guard skips environments that have no custom fields before their values are
            // inspected.
            customFieldValueUsages.EnvironmentNames.AddRange(environmentDocumentStore.Query()
                .Where(t=> t.CustomFields!=null && t.CustomFields.Select(tt => tt.CustomFieldValueId).Contains(customFieldValueId))
                .OrderBy(t => t.Name).Take(MaxUsageExamplesToReturn)
                .Select(d => d.Name));
            
            customFieldValueUsages.MachineNames.AddRange(deploymentTargetDocumentStore.Query().Where(t => t.TenantTags.Contains(canonicalId))
                .OrderBy(t => t.Name).Take(MaxUsageExamplesToReturn)
                .Select(d => d.Name));
            
            customFieldValueUsages.AccountNames.AddRange(accountDocumentStore.Query().Where(t => t.TenantTags.Contains(canonicalId))
                .OrderBy(t => t.Name).Take(MaxUsageExamplesToReturn)
                .Select(d => d.Name));
            
            customFieldValueUsages.CertificateNames.AddRange(certificateDocumentStore.Query().Where(t => t.TenantTags.Contains(canonicalId))
                .OrderBy(t => t.Name).Take(MaxUsageExamplesToReturn)
                .Select(d => d.Name));

            // Reports are projected to name and tag ids and materialised with ToList, so the tag
            // match, ordering and Take all run in memory over every report.
            customFieldValueUsages.InsightsReportNames.AddRange(insightsReportDocumentStore.Query()
                .Select(t => new
                {
                    t.Name,
                    t.TenantTagIds
                }).ToList()
                .Where(t=> t.TenantTagIds.Any(id => id.Value == canonicalId))
                .OrderBy(t => t.Name).Take(MaxUsageExamplesToReturn)
                .Select(d => d.Name));

            // Library variable set names are resolved from the owners of matching library
            // variables.
            customFieldValueUsages.LibraryVariableSetNames.AddRange(GetNamesOfLibraryVariableSetsUsingTag(canonicalId));
        }

        /// <summary>
        /// The parameter receives the canonical id passed by the caller. Results are merged into
        /// allProjectUsages, which the caller reuses across ids.
        /// </summary>
        private async Task AddProjectUsages(Dictionary<ProjectId, CustomFieldValueUsagesInProject> allProjectUsages, string customFieldValueId, CancellationToken cancellationToken)
        {
            // Documents that belong to a project have an OwnerId that refers to the project ID
            var deploymentProcesses = (await relatedDocumentLoader.LoadDocumentsRelatedToCustomField(
                    deploymentProcessDocumentStore,
                    customFieldValueId,
                    x => new { x.Id, x.IsFrozen, x.OwnerId },
                    cancellationToken))
                .Where(x => x.IsFrozen == false)
                .DistinctBy(d => d.OwnerId);

            // Each owner id becomes a ProjectId; these feed both the distinct project list and the
            // per-project deployment-process flag below.
            var usingProjectIds = deploymentProcesses.Select(d => d.OwnerId.ToProjectId()).ToList();
            var projectVariableSets = GetProjectVariableSetsUsingTag(customFieldValueId);
            var channels = GetChannelsUsingTag(customFieldValueId);
            // Runbook processes are loaded without the MaxUsageExamplesToReturn cap, kept one per
            // owning project, and reduced to RunbookProcessLite.
            var runbookProcesses = (await relatedDocumentLoader
                .LoadDocumentsRelatedToCustomField(runbookProcessStore,
                    customFieldValueId,
                    x => new { x.Id, x.RunbookId, x.OwnerId },
                    cancellationToken))
                .DistinctBy(d => d.OwnerId)
                .Select(r => new RunbookProcessLite(r.Id, r.RunbookId, r.OwnerId.ToProjectId()))
                .ToList();

            var projectIds = GetDistinctProjectIds(projectVariableSets, channels, usingProjectIds, runbookProcesses);
            // Only projects not yet in the dictionary need their names loaded; existing entries
            // already carry a ProjectName.
            var projectIdsWithoutAnyUsages = projectIds.Except(allProjectUsages.Keys).Select(id => id.Value).ToList();
            var runbookNamesWithoutAnyUsages = runbookProcesses.Select(r => r.RunbookId).Except(allProjectUsages.Values.SelectMany(v => v.RunbookNames)).Select(x => new RunbookDatabaseId(x)).ToList();

            var runbookProjects = projectDocumentStore.GetMany(projectIdsWithoutAnyUsages);
            // Runbooks are loaded by database id so that their names and ProjectId can be matched
            // to each project in the loop.
            var runbookProjectNames = runbookDocumentStore.GetMany(runbookNamesWithoutAnyUsages);

            // For example, suppose project P has an unfrozen deployment process and one channel
            // tagged with the value, but no project variables. Then usedInDeploymentProcess is
            // true, usedInVariables is false, and channelNames holds that one channel name.
            foreach (var projectId in projectIds)
            {
                var channelNames = channels.Where(c => c.ProjectId == projectId).Select(c => c.Name);
                var runbookNames = runbookProjectNames.Where(r => r.ProjectId == projectId).Select(r => r.Name);
                var usedInDeploymentProcess = usingProjectIds.Any(d => d == projectId);
                var usedInVariables = projectVariableSets.Any(v => v.ProjectId == projectId);

                // An existing entry is merged so that flags and names from earlier ids are kept;
                // otherwise a new entry is built.
                if (allProjectUsages.TryGetValue(projectId, out var projectUsages))
                    UpdateProjectUsages(projectUsages, usedInDeploymentProcess, usedInVariables, channelNames, runbookNames);
                else
                {
                    // Single throws if the project was not returned by GetMany, or if it appears
                    // more than once. Every id reaching this branch was in
                    // projectIdsWithoutAnyUsages, so it was requested above.
                    var projectName = runbookProjects.Single(p => p.Id == projectId.Value).Name;
                    AddToAllProjectUsages(allProjectUsages, projectId, projectName, usedInDeploymentProcess, usedInVariables, channelNames, runbookNames);
                }
            }
        }

        /// <summary>
        /// Copies the names into new hash sets so that the entry owns its collections.
        /// Dictionary.Add throws on a duplicate key, which is why it is called only after
        /// TryGetValue has failed.
        /// </summary>
        private static void AddToAllProjectUsages(IDictionary<ProjectId, CustomFieldValueUsagesInProject> allProjectUsages, ProjectId projectId, string projectName, bool isUsedInDeploymentProcess, bool isUsedInVariableSet, IEnumerable<string> channelNames, IEnumerable<string> runbookNames)
        {
            var projectUsages = new CustomFieldValueUsagesInProject
            {
                ProjectName = projectName,
                IsUsedInDeploymentProcess = isUsedInDeploymentProcess,
                IsUsedInVariableSet = isUsedInVariableSet,
                ChannelNames = channelNames.ToHashSet(),
                RunbookNames = runbookNames.ToHashSet()
            };
            allProjectUsages.Add(projectId, projectUsages);
        }

        /// <summary>
        /// The flags are OR-ed, so once a project is marked as used by any id, later ids cannot
        /// clear the mark. The names are appended to the existing sets.
        /// </summary>
        private static void UpdateProjectUsages(CustomFieldValueUsagesInProject existingCustomFieldValueUsagesInProject, bool isUsedInDeploymentProcess, bool isUsedInVariableSet, IEnumerable<string> channelNames, IEnumerable<string> runbookNames)
        {
            existingCustomFieldValueUsagesInProject.IsUsedInDeploymentProcess |= isUsedInDeploymentProcess;
            existingCustomFieldValueUsagesInProject.IsUsedInVariableSet |= isUsedInVariableSet;
            existingCustomFieldValueUsagesInProject.ChannelNames.AddRange(channelNames);
            existingCustomFieldValueUsagesInProject.RunbookNames.AddRange(runbookNames);
        }

        /// <summary>
        /// Matches through RelatedDocumentIds, drops frozen variable sets, and takes the first 3 by
        /// Id. A project whose variables fall outside those 3 is neither counted here nor flagged
        /// as using variables.
        /// </summary>
        private List<ProjectVariables> GetProjectVariableSetsUsingTag(string customFieldValueId)
        {
            var projectVariableSets = projectVariablesDocumentStore.Query()
                .Where(d => d.RelatedDocumentIds.Contains(customFieldValueId))
                .Where(d => d.IsFrozen == false)
                .OrderBy(d => d.Id)
                .Take(MaxUsageExamplesToReturn)
                .ToList();
            return projectVariableSets;
        }

        /// <summary>
        /// Loads every channel into memory, then filters by comparing each tenant tag's Value with
        /// the canonical id. Ordering by name before Take(3) keeps the sample stable.
        /// </summary>
        private IReadOnlyList<Channel> GetChannelsUsingTag(string customFieldValueId)
        {
            return channelDocumentStore.Query(QueryOptions.Default)
                .ToList()
                .Where(c => c.TenantTags.Any(tagId => tagId.Value == customFieldValueId))
                .OrderBy(c => c.Name).Take(MaxUsageExamplesToReturn)
                .ToList();
        }

        /// <summary>
        /// Each library variables document's OwnerId is the id of its library variable set, and
        /// that set supplies the name. The query keeps at most 3 unfrozen matches, ordered by Id.
        /// </summary>
        private IEnumerable<string> GetNamesOfLibraryVariableSetsUsingTag(string customFieldValueId)
        {
            var libraryVariableSets = libraryVariablesDocumentStore.Query()
                    .Where(d => d.RelatedDocumentIds.Contains(customFieldValueId))
                    .Where(d => d.IsFrozen == false)
                    .OrderBy(d => d.Id)
                    .Take(MaxUsageExamplesToReturn)
                    .ToList();
            return this.libraryVariableSetDocumentStore.GetMany(libraryVariableSets.Select(v => v.OwnerId).ToList()).Select(v => v.Name);
        }

        /// <summary>
        /// Merges project ids from runbook processes, deployment processes, variable sets and
        /// channels, and removes repeats with Distinct. For example, [P1] from runbooks plus [P1,
        /// P2] from deployment processes gives [P1, P2].
        /// </summary>
        private static List<ProjectId> GetDistinctProjectIds(IEnumerable<ProjectVariables> projectVariables, IEnumerable<Channel> channels, IEnumerable<ProjectId> eligibleProjectIds, IEnumerable<RunbookProcessLite> runbookProcesses)
        {
            return runbookProcesses.Select(r => r.ProjectId)
                .Concat(eligibleProjectIds)
                .Concat(projectVariables.Select(v => v.ProjectId))
                .Concat(channels.Select(c => c.ProjectId))
                .Distinct()
                .ToList();
        }
        
        /// <summary>
        /// Carries just the fields needed after loading: the process id, the runbook id used to
        /// look up runbook names, and the owning project.
        /// </summary>
        private record RunbookProcessLite(RunbookProcessIdentifier Id, string RunbookId, ProjectId ProjectId);
    }
}
