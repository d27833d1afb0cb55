/*
 * Finds where the tags of a tag set, or a given list of tag ids, are used, and collects the names
 * of the matching documents into one TagUsages result. The TagSet overload either matches every
 * tag id under the set's id prefix or hands the set's tag ids to the id-based overload. That
 * overload loops over the ids and passes the same TagUsages to two helpers. One helper appends
 * names of tenants, machines, accounts, certificates, insights reports, library variable sets and,
 * when the toggle is on, environments, projects and runbooks. The other merges project-scoped
 * findings into a ProjectUsages dictionary keyed by ProjectId. Most queries are ordered and cut to
 * three matches per tag and kind, so the result is a sample, not a full count.
 */
using System.Linq.Expressions;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.TagSets
{
    public class TagUsageService : ITagUsageService
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Variables.LibraryVariables, VariableSetIdentifier> libraryVariablesDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Variables.ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Accounts.Spaces.SpaceAccount, string> accountDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Certificate, string> certificateDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Insights.InsightsReport, Insights.Reports.MessageContracts.InsightsReportId> insightsReportDocumentStore;
        /// <summary>
        /// Loads deployment processes and runbook processes related to a tag; no Take(3) is applied
        /// to what it returns.
        /// </summary>
        readonly IRelatedDocumentLoader relatedDocumentLoader;
        readonly IReadOnlyDocumentStore<Model.Projects.RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        readonly IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerDocumentStore;
        readonly IReadOnlyDocumentStore<Model.FeatureToggles.FeatureToggle, FeatureToggleId> featureToggleDocumentStore;
        /// <summary>
        /// Read on every call, in both the prefix check and the per-tag helper, not once at
        /// construction.
        /// </summary>
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;

        /// <summary>
        /// Only stores its dependencies; no query runs until a FindUsagesForTags overload is
        /// called.
        /// </summary>
        public TagUsageService(IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<Model.Variables.LibraryVariables, VariableSetIdentifier> libraryVariablesDocumentStore,
            IReadOnlyDocumentStore<Model.Variables.ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<Model.Accounts.Spaces.SpaceAccount, string> accountDocumentStore,
            IReadOnlyDocumentStore<Model.Certificate, string> certificateDocumentStore,
            IReadOnlyDocumentStore<Model.Insights.InsightsReport, Insights.Reports.MessageContracts.InsightsReportId> insightsReportDocumentStore,
            IRelatedDocumentLoader relatedDocumentLoader,
            IReadOnlyDocumentStore<Model.Projects.RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerDocumentStore,
            IReadOnlyDocumentStore<Model.FeatureToggles.FeatureToggle, FeatureToggleId> featureToggleDocumentStore,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.libraryVariablesDocumentStore = libraryVariablesDocumentStore;
            this.projectVariablesDocumentStore = projectVariablesDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.accountDocumentStore = accountDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
            this.insightsReportDocumentStore = insightsReportDocumentStore;
            this.relatedDocumentLoader = relatedDocumentLoader;
            this.runbookProcessStore = runbookProcessStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
            this.featureToggleDocumentStore = featureToggleDocumentStore;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
        }

        /// <summary>
        /// The prefix search is used only when the toggle is on and the set is FreeText. Any other
        /// case falls back to exact matching on the ids of the tags listed in the set.
        /// </summary>
        public async Task<TagUsages> FindUsagesForTags(Model.TagSets.TagSet tagSet, CancellationToken cancellationToken)
        {
            // Deferred; only enumerated when the fallback at the end of this method runs.
            var tagIds = tagSet.Tags.Select(tag => tag.Id);

            var useExtendedTagSetsFeature = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken) && tagSet.Type == TagSetTypes.FreeText;
            if (useExtendedTagSetsFeature)
            {
                // Build usages directly from all entities that have any tag with this tag set prefix
                var usagesAcrossAllTags = new TagUsages();
                // With a set id "TagSets-1" the prefix is "TagSets-1/", so "TagSets-1/red" matches
                // but "TagSets-10/red" does not, thanks to the trailing slash.
                var prefix = tagSet.Id + "/";
                
                // Each kind is ordered by Id before taking three, so the same three names come
                // back for unchanged data. This path leaves machines, accounts, certificates,
                // insights reports, library variable sets and ProjectUsages empty.
                usagesAcrossAllTags.TenantNames.AddRange(tenantDocumentStore.Query()
                    .Where(t => t.TenantTags.Any(tt => tt.TagId.StartsWith(prefix)))
                    .OrderBy(t => t.Id)
                    .Take(3)
                    .Select(t => t.Name));
                
                usagesAcrossAllTags.EnvironmentNames.AddRange(environmentDocumentStore.Query()
                    .Where(e => e.Tags.Any(et => et.TagId.StartsWith(prefix)))
                    .OrderBy(e => e.Id)
                    .Take(3)
                    .Select(e => e.Name));
                
                usagesAcrossAllTags.ProjectNames.AddRange(projectDocumentStore.Query()
                    .Where(p => p.Tags.Any(pt => pt.TagId.StartsWith(prefix)))
                    .OrderBy(p => p.Id)
                    .Take(3)
                    .Select(p => p.Name));
                
                usagesAcrossAllTags.RunbookNames.AddRange(runbookDocumentStore.Query()
                    .Where(r => r.Tags.Any(rt => rt.TagId.StartsWith(prefix)))
                    .OrderBy(r => r.Id)
                    .Take(3)
                    .Select(r => r.Name));
                
                // Returns without calling the per-tag helpers, so no per-project detail is
                // produced here.
                return usagesAcrossAllTags;
            }

            return await FindUsagesForTags(tagIds, cancellationToken);
        }

        /// <summary>
        /// An empty tagIds returns an empty TagUsages. The three-per-kind cap is applied per tag,
        /// so with n tags each name collection can receive up to 3n names.
        /// </summary>
        public async Task<TagUsages> FindUsagesForTags(IEnumerable<string> tagIds, CancellationToken cancellationToken)
        {
            var usagesAcrossAllTags = new TagUsages();
            foreach (var tagId in tagIds)
            {
                // The first helper never touches ProjectUsages. The second reads it to skip
                // projects and runbooks already found for earlier tags, so entries carry over
                // between iterations.
                await AddUsagesThatDoNotBelongToAProject(usagesAcrossAllTags, tagId, cancellationToken);
                await AddProjectUsagesAsync(usagesAcrossAllTags.ProjectUsages, tagId, cancellationToken);
            }

            return usagesAcrossAllTags;
        }

        /// <summary>
        /// Appends to the lists of the shared TagUsages rather than replacing them, so results from
        /// earlier tags are kept.
        /// </summary>
        async Task AddUsagesThatDoNotBelongToAProject(TagUsages tagUsages, string tagId, CancellationToken cancellationToken)
        {
            tagUsages.TenantNames.AddRange(tenantDocumentStore.Query()
                .Where(t => t.TenantTags.Any(tt => tt.TagId == tagId))
                .OrderBy(t => t.Id)
                .Take(3)
                .Select(t => t.Name));
            
            // A machine matches if the id is among its plain TenantTags strings or among its Tags
            // entries.
            tagUsages.MachineNames.AddRange(deploymentTargetDocumentStore.Query()
                .Where(t => t.TenantTags.Contains(tagId) || t.Tags.Any(tag => tag.TagId == tagId))
                .OrderBy(t => t.Id)
                .Take(3)
                .Select(t => t.Name));
            
            // Accounts and certificates match only on their TenantTags strings.
            tagUsages.AccountNames.AddRange(accountDocumentStore.Query()
                .Where(t => t.TenantTags.Contains(tagId))
                .OrderBy(t => t.Id)
                .Take(3)
                .Select(t => t.Name));
            
            tagUsages.CertificateNames.AddRange(certificateDocumentStore.Query()
                .Where(t => t.TenantTags.Contains(tagId))
                .OrderBy(t => t.Id)
                .Take(3)
                .Select(t => t.Name));
            
            // Reports store canonical ids, so the tag id is converted first. The ToList runs the
            // query before Name is projected in memory.
            tagUsages.InsightsReportNames.AddRange(insightsReportDocumentStore.Query()
                .Where(t => t.TenantTagIds.Contains(tagId.ToTagCanonicalId()))
                .OrderBy(t => t.Id)
                .Take(3)
                .ToList()
                .Select(d => d.Name));
            
            // Library variable sets are resolved in two steps; see
            // GetNamesOfLibraryVariableSetsUsingTag.
            tagUsages.LibraryVariableSetNames.AddRange(GetNamesOfLibraryVariableSetsUsingTag(tagId));
            
            // Unlike the prefix path, there is no FreeText check here, so with the toggle on,
            // environments, projects and runbooks are matched by exact id for any tag set type.
            var useExtendedTagSetsFeature = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken);

            // Environments and Projects using extended tag sets
            if (useExtendedTagSetsFeature)
            {
                tagUsages.EnvironmentNames.AddRange(environmentDocumentStore.Query()
                    .Where(e => e.Tags.Any(et => et.TagId == tagId))
                    .OrderBy(e => e.Id)
                    .Take(3)
                    .Select(e => e.Name));
                
                tagUsages.ProjectNames.AddRange(projectDocumentStore.Query()
                    .Where(p => p.Tags.Any(pt => pt.TagId == tagId))
                    .OrderBy(p => p.Id)
                    .Take(3)
                    .Select(p => p.Name));
                
                tagUsages.RunbookNames.AddRange(runbookDocumentStore.Query()
                    .Where(r => r.Tags.Any(rt => rt.TagId == tagId))
                    .OrderBy(r => r.Id)
                    .Take(3)
                    .Select(r => r.Name));
            }
        }

        /// <summary>
        /// For one tag, gathers project-scoped documents, derives the projects they belong to, and
        /// loads only projects and runbooks not yet recorded. It then either creates or merges an
        /// entry per project in allProjectUsages.
        /// </summary>
        async Task AddProjectUsagesAsync(Dictionary<ProjectId, TagUsagesInProject> allProjectUsages, string tagId, CancellationToken cancellationToken)
        {
            // Frozen deployment processes are dropped; runbook processes below are not filtered
            // this way.
            var deploymentProcesses = (await relatedDocumentLoader.LoadDocumentsRelatedToTag(deploymentProcessDocumentStore, tagId, cancellationToken))
                                      .Where(x => !x.IsFrozen)
                                      .ToList();

            // The lookups differ in the form of the tag they match. Variable sets use the raw id,
            // channels the canonical id or name, and triggers and feature toggles the canonical
            // id.
            var projectVariableSetDocumentIds = GetProjectVariableSetsUsingTag(tagId);
            var channels = GetChannelsUsingTag(tagId);
            var runbookProcesses = await relatedDocumentLoader.LoadDocumentsRelatedToTag(runbookProcessStore, tagId, cancellationToken);
            var projectTriggers = GetProjectTriggersUsingTag(tagId);
            var featureToggles = GetFeatureTogglesUsingTag(tagId.ToTagCanonicalId());

            // Each id appears once, so each project is visited once per tag in the loop below.
            var allProjectIdsRelatedToTag = GetDistinctProjectIds(projectVariableSetDocumentIds, channels, deploymentProcesses, runbookProcesses, projectTriggers, featureToggles);
            // Holds the RunbookId values of the related runbook processes, despite the variable
            // name.
            var runbookNames = runbookProcesses.Select(r => r.RunbookId).ToList();
            var projectIdsAlreadyLoadedInUsages = allProjectUsages.Keys.Select(id => id.Value).ToList();
            // Only projects missing from the dictionary are loaded, because a project name is
            // needed only when a new entry is created.
            var projectDocumentIds = allProjectIdsRelatedToTag.Select(id => id.Value).Except(projectIdsAlreadyLoadedInUsages).ToList();
            // Runbook ids from the processes, minus any value already present in the existing
            // entries' RunbookNames, are wrapped as RunbookDatabaseId for loading.
            var runbookDocumentIdsDocumentIds = runbookNames.Except(allProjectUsages.Values.SelectMany(v => v.RunbookNames)).Select(x => new RunbookDatabaseId(x)).ToList();
            var projects = projectDocumentStore.GetMany(projectDocumentIds);
            var runbooks = runbookDocumentStore.GetMany(runbookDocumentIdsDocumentIds);

            // Every project gets its own slice of each list by matching ProjectId; lists with no
            // match give empty sequences and false flags.
            foreach (var projectId in allProjectIdsRelatedToTag)
            {
                var channelNamesInProject = channels.Where(c => c.ProjectId == projectId).Select(c => c.Name);
                // Only runbooks loaded above contribute names, so runbook ids removed by the
                // Except add nothing for this tag.
                var runbookNamesInProject = runbooks.Where(r => r.ProjectId == projectId).Select(r => r.Name);
                var triggerNamesInProject = projectTriggers.Where(t => t.ProjectId == projectId).Select(t => t.Name);
                var featureToggleNamesInProject = featureToggles.Where(ft => ft.ProjectId == projectId).Select(ft => ft.Name);
                // True if any non-frozen deployment process of this project references the tag.
                var isUsedInDeploymentProcess = deploymentProcesses.Any(d => d.ProjectId == projectId);
                var isUsedInVariableSet = projectVariableSetDocumentIds.Any(v => v.ProjectId == projectId);

                if (allProjectUsages.TryGetValue(projectId, out var existingProjectUsage))
                {
                    UpdateProjectUsages(existingProjectUsage, isUsedInDeploymentProcess, isUsedInVariableSet, channelNamesInProject, runbookNamesInProject, triggerNamesInProject, featureToggleNamesInProject);
                }
                else
                {
                    // Every id absent from the dictionary was in projectDocumentIds, so this
                    // relies on GetMany returning exactly one project with that Id. Single throws
                    // if it finds none or more than one.
                    var projectNameForProjectId = projects.Single(p => p.Id == projectId.Value).Name;
                    AddProjectUsages(allProjectUsages, projectId, projectNameForProjectId, isUsedInDeploymentProcess, isUsedInVariableSet, channelNamesInProject, runbookNamesInProject, triggerNamesInProject, featureToggleNamesInProject);
                }
            }
        }

        /// <summary>
        /// ToHashSet removes repeated names within a project. Dictionary.Add throws on an existing
        /// key, which is why it is only reached from the branch where TryGetValue failed.
        /// </summary>
        static void AddProjectUsages(IDictionary<ProjectId, TagUsagesInProject> allProjectUsages, ProjectId projectId, string projectName, bool isUsedInDeploymentProcess, bool isUsedInVariableSet, IEnumerable<string> channelNames, IEnumerable<string> runbookNames, IEnumerable<string> triggerNames, IEnumerable<string> featureToggleNames)
        {
            var tagUsagesInProject = new TagUsagesInProject
            {
                ProjectName = projectName,
                IsUsedInDeploymentProcess = isUsedInDeploymentProcess,
                IsUsedInVariableSet = isUsedInVariableSet,
                ChannelNames = channelNames.ToHashSet(),
                RunbookNames = runbookNames.ToHashSet(),
                TriggerNames = triggerNames.ToHashSet(),
                FeatureToggleNames = featureToggleNames.ToHashSet()
            };
            allProjectUsages.Add(projectId, tagUsagesInProject);
        }

        /// <summary>
        /// Using |= means a flag set by an earlier tag stays true when a later tag does not use it.
        /// Names from this tag are added to the existing collections.
        /// </summary>
        static void UpdateProjectUsages(TagUsagesInProject existingTagUsagesInProject, bool isUsedInDeploymentProcess, bool isUsedInVariableSet, IEnumerable<string> channelNames, IEnumerable<string> runbookNames, IEnumerable<string> triggerNames, IEnumerable<string> featureToggleNames)
        {
            existingTagUsagesInProject.IsUsedInDeploymentProcess |= isUsedInDeploymentProcess;
            existingTagUsagesInProject.IsUsedInVariableSet |= isUsedInVariableSet;
            existingTagUsagesInProject.ChannelNames.AddRange(channelNames);
            existingTagUsagesInProject.RunbookNames.AddRange(runbookNames);
            existingTagUsagesInProject.TriggerNames.AddRange(triggerNames);
            existingTagUsagesInProject.FeatureToggleNames.AddRange(featureToggleNames);
        }

        /// <summary>
        /// Frozen variable documents are skipped, and at most three are returned, ordered by Id.
        /// Their ProjectId values feed both the project list and the IsUsedInVariableSet flag.
        /// </summary>
        List<Model.Variables.ProjectVariables> GetProjectVariableSetsUsingTag(string tagId)
        {
            return projectVariablesDocumentStore.Query()
                .Where(d => d.RelatedDocumentIds!.Contains(tagId))
                .Where(d => d.IsFrozen == false)
                .OrderBy(d => d.Id)
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// Ordered by Name rather than Id, so the three returned are the first channels
        /// alphabetically among those carrying the tag.
        /// </summary>
        IReadOnlyList<Model.Projects.Channel> GetChannelsUsingTag(string tagId)
        {
            return channelDocumentStore.Query(QueryOptions.Default)
                .Where(c => c.TenantTags.Contains(tagId.ToTagCanonicalIdOrName()))
                .OrderBy(c => c.Name)
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// Only the action-type filter and ordering run in the store. The ToList then loads every
        /// RunRunbookAction trigger, and the RunbookTags check and the Take(3) run in memory. So
        /// the cap applies after tag matching, and a trigger whose RunbookTags is null never
        /// matches.
        /// </summary>
        IReadOnlyList<Model.Projects.ProjectTrigger.ProjectTrigger> GetProjectTriggersUsingTag(string tagId)
        {
            return projectTriggerDocumentStore.Query(QueryOptions.Default)
                .Where(t => t.TriggerActionType == nameof(Model.Projects.ProjectTrigger.RunRunbookAction))
                .OrderBy(t => t.Name)
                .ToList()
                .Where(t => t.Action is Model.Projects.ProjectTrigger.RunRunbookAction action
                            && action.RunbookTags != null && action.RunbookTags.Contains(tagId.ToTagCanonicalId()))
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// A feature toggle matches if any of its environments lists the tag as an included or an
        /// excluded tenant tag. A null list on an environment is skipped instead of being
        /// enumerated.
        /// </summary>
        IReadOnlyList<Model.FeatureToggles.FeatureToggle> GetFeatureTogglesUsingTag(TagCanonicalId tagId)
        {
            return featureToggleDocumentStore.Query()
                .Where(ft => ft.Environments.Any(env =>
                                 (env.TenantTags != null && env.TenantTags.Any(tt => tt.TagCanonicalId == tagId)) ||
                                 (env.ExcludedTenantTags != null && env.ExcludedTenantTags.Any(ett => ett.TagCanonicalId == tagId))))
                .OrderBy(ft => ft.Id)
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// First finds up to three non-frozen variable documents referencing the tag, ordered by
        /// Id. It then loads the library variable sets that own them and returns their names.
        /// </summary>
        IEnumerable<string> GetNamesOfLibraryVariableSetsUsingTag(string tagId)
        {
            var identities = libraryVariablesDocumentStore
                .Query()
                .Where(d => d.RelatedDocumentIds!.Contains(tagId))
                .Where(d => d.IsFrozen == false)
                .OrderBy(d => d.Id)
                .Take(3)
                .ToList();
            // Looks up sets by the OwnerId of each variables document, so there is one name per
            // owning set returned by GetMany.
            return libraryVariableSetDocumentStore.GetMany(identities.Select(v => v.OwnerId).ToList()).Select(v => v.Name);
        }

        /// <summary>
        /// Distinct keeps the first occurrence, so the order of the loop over projects follows this
        /// source order: runbook processes, then deployment processes, variables, channels,
        /// triggers and feature toggles.
        /// </summary>
        static List<ProjectId> GetDistinctProjectIds(IEnumerable<Model.Variables.ProjectVariables> projectVariables, IEnumerable<Model.Projects.Channel> channels,
            IEnumerable<Model.Projects.DeploymentProcess> deploymentProcesses, IEnumerable<Model.Projects.RunbookProcess> runbookProcesses, IEnumerable<Model.Projects.ProjectTrigger.ProjectTrigger> projectTriggers, IEnumerable<Model.FeatureToggles.FeatureToggle> featureToggles)
        {
            return runbookProcesses.Select(r => r.ProjectId)
                                   .Concat(deploymentProcesses.Select(d => d.ProjectId))
                                   .Concat(projectVariables.Select(v => v.ProjectId))
                                   .Concat(channels.Select(c => c.ProjectId))
                                   .Concat(projectTriggers.Select(t => t.ProjectId))
                                   .Concat(featureToggles.Select(ft => ft.ProjectId))
                                   .Distinct()
                                   .ToList();
        }
    }
}
