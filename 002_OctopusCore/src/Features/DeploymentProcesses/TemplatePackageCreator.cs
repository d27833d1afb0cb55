/*
 * Builds the package list for a release, runbook snapshot or runbook run template, with one entry
 * per package reference of each included step. The three public entry points call one shared loop
 * and differ only in the step filter, whether a previous release is consulted, and which scope
 * fields the scope builder adds. For each step the variables are resolved under its scope, then
 * package id and feed are evaluated, the feed is looked up among the supplied feeds, and
 * deploy-release steps also await a project load. Steps and packages are processed one after
 * another, so the loads run sequentially and the output keeps step and package order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.DeploymentProcesses
{
    public class TemplatePackageCreator
    {
        /// <summary>
        /// Shared by the channel filter and by variable resolution, so both apply the same tag
        /// rules.
        /// </summary>
        readonly TagTesterFactory tagTesterFactory;

        public TemplatePackageCreator(TagTesterFactory tagTesterFactory)
        {
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Release path: steps are filtered by channel applicability, and the scope adds Channel
        /// and the project id as process owner. lastReleaseForChannel may be null, in which case no
        /// previous versions are reported.
        /// </summary>
        public async Task<List<ReleaseTemplatePackage>> CreateTemplatePackagesForRelease(IReadOnlyList<DeploymentAction> packageSteps,
                                                                                         VariableCollection variables,
                                                                                         Release? lastReleaseForChannel,
                                                                                         IReadOnlyCollection<Feed> feeds,
                                                                                         Func<string, CancellationToken, Task<Project>> loadProjectById,
                                                                                         Project project,
                                                                                         Channel channel,
                                                                                         CancellationToken cancellationToken)
        {
            return await this.CreateTemplatePackages(
                                                     packageSteps,
                                                     variables,
                                                     lastReleaseForChannel,
                                                     feeds,
                                                     packageStep => packageStep.AppliesToChannel(channel, new ReadOnlyVariableCollection(variables), tagTesterFactory),
                                                     loadProjectById,
                                                     action => new ScopeScenario(
                                                                                 SharedScopes(action, project, variables)
                                                                                     .Set(ScopeField.Channel, channel.Id)
                                                                                     .Set(ScopeField.ProcessOwner, project.Id)),
                                                     cancellationToken
                                                    );
        }

        /// <summary>
        /// Runbook snapshot path: every step is included and the process owner is the runbook id in
        /// legacy string form. No previous release is consulted, so VersionSelectedLastRelease is
        /// always null.
        /// </summary>
        public async Task<List<ReleaseTemplatePackage>> CreateTemplatePackagesForRunbook(IReadOnlyList<DeploymentAction> packageSteps,
                                                                                         VariableCollection variables,
                                                                                         IReadOnlyCollection<Feed> feeds,
                                                                                         Func<string, CancellationToken, Task<Project>> loadProjectById,
                                                                                         Project project,
                                                                                         Runbook runbook,
                                                                                         CancellationToken cancellationToken)
        {
            return await this.CreateTemplatePackages(
                                                     packageSteps,
                                                     variables,
                                                     null,
                                                     feeds,
                                                     _ => true,
                                                     loadProjectById,
                                                     action => new ScopeScenario(
                                                                                SharedScopes(action, project, variables)
                                                                                    .Set(ScopeField.ProcessOwner, runbook.Id.ToLegacyStringId()))
                                                   , cancellationToken);
        }
        
        /// <summary>
        /// Runbook run path: like the snapshot path, but the process owner is the run's RunbookId
        /// and the run's environment is added as an Environment scope.
        /// </summary>
        public async Task<List<ReleaseTemplatePackage>> CreateTemplatePackagesForRunbookRun(IReadOnlyList<DeploymentAction> packageSteps,
                                                                                            VariableCollection variables,
                                                                                            IReadOnlyCollection<Feed> feeds,
                                                                                            Func<string, CancellationToken, Task<Project>> loadProjectById,
                                                                                            Project project,
                                                                                            RunbookRun runbookRun,
                                                                                            CancellationToken cancellationToken)
        {
            return await this.CreateTemplatePackages(
                                                     packageSteps,
                                                     variables,
                                                     null,
                                                     feeds,
                                                     _ => true,
                                                     loadProjectById,
                                                     action => new ScopeScenario(
                                                                                 SharedScopes(action, project, variables)
                                                                                     .Set(ScopeField.ProcessOwner, runbookRun.RunbookId)
                                                                                     .Set(ScopeField.Environment, runbookRun.EnvironmentId.Value))
                                                   , cancellationToken);
        }

        /// <summary>
        /// Starts from step and project, plus SetUser. AnyChannel and Tenant are set to
        /// bool.TrueString ("True") only if at least one variable in the whole collection is scoped
        /// on that field, and the collection is scanned again for every included step.
        /// </summary>
        ScopeSpecificationBuilder SharedScopes(DeploymentAction action, Project project, VariableCollection variables)
        {
            var scopeSpecificationBuilder = new ScopeSpecificationBuilder()
            {
                { ScopeField.Step, action.Id },
                { ScopeField.Project, project.Id }
            }.SetUser();

            if (variables.Any(v => v.Scope.ContainsKey(ScopeField.AnyChannel)))
            {
                scopeSpecificationBuilder.Set(ScopeField.AnyChannel, bool.TrueString);
            }

            if (variables.Any(v => v.Scope.ContainsKey(ScopeField.Tenant)))
            {
                scopeSpecificationBuilder.Set(ScopeField.Tenant, bool.TrueString);
            }

            return scopeSpecificationBuilder;
        }

        async Task<List<ReleaseTemplatePackage>> CreateTemplatePackages(IReadOnlyList<DeploymentAction> packageSteps,
                                                                        VariableCollection variables,
                                                                        Release? lastReleaseForChannel,
                                                                        IReadOnlyCollection<Feed> feeds,
                                                                        Func<DeploymentAction, bool> includeStep,
                                                                        Func<string, CancellationToken, Task<Project>> loadProjectById,
                                                                        Func<DeploymentAction, ScopeScenario> buildScope,
                                                                        CancellationToken cancellationToken)
        {
            // Filled in step order and then package reference order within each step.
            var templatePackages = new List<ReleaseTemplatePackage>();

            foreach (var packageAction in packageSteps)
            {
                var actionName = packageAction.Name;

                // Excluded steps are skipped before any scope or variable work.
                if (!includeStep(packageAction))
                {
                    continue;
                }

                var scopeScenario = buildScope(packageAction);
                // Variables are flattened once per step and reused for all of that step's package
                // references.
                var scopeVariables = variables.ToDictionary(scopeScenario, tagTesterFactory);

                foreach (var packageReference in packageAction.Packages)
                {
                    var packageId = scopeVariables.Evaluate(packageReference.PackageId);
                    // The evaluated text may be either a feed id or a feed name, and it is matched
                    // against both forms further down.
                    var feedIdOrName = scopeVariables.Evaluate(packageReference.FeedIdOrName.Value);

                    // The previous selection must match on both action name and package reference
                    // name, and the first such match is used. A null lastReleaseForChannel gives
                    // null.
                    var packageSelectedLastRelease = lastReleaseForChannel
                                                         ?.SelectedPackages
                                                         .FirstOrDefault(p => p.ActionName == actionName && p.PackageReferenceName == packageReference.Name);

                    var versionSelectedLastRelease = packageSelectedLastRelease?.Version;
                    // Taken as stored, without variable evaluation, unlike package id and feed.
                    var fixedVersion = packageReference.Version;

                    // A blank or whitespace feed value skips the lookup, leaving feed null, which
                    // later makes the package unresolvable.
                    var feed = !string.IsNullOrWhiteSpace(feedIdOrName)
                                   ? feeds.FirstOrDefault(feed => feed.IsMatch(feedIdOrName.ToFeedIdOrName()))
                                   : null;
                    var feedName = feed?.Name;

                    string? projectName = null;
                    // Only deploy-release steps get a project name. The project id comes from a
                    // scoped variable, and a null project leaves ProjectName null.
                    if (packageAction.IsDeployReleaseAction())
                    {
                        var project = await loadProjectById(scopeVariables.Get(SpecialVariables.Action.DeployRelease.ProjectId), cancellationToken);
                        projectName = project?.Name;
                    }

                    // Detects variable syntax left over after evaluation, for example a package id
                    // still reading "#{PackageName}".
                    var variableIsPresent = packageId.Contains("#{") || feedIdOrName.Contains("#{");

                    templatePackages.Add(new ReleaseTemplatePackage
                    {
                        ActionName = actionName,
                        PackageReferenceName = packageReference.Name,
                        VersionSelectedLastRelease = versionSelectedLastRelease,
                        FixedVersion = fixedVersion,
                        PackageId = packageId,
                        FeedId = feedIdOrName,
                        FeedName = feedName,
                        ProjectName = projectName,
                        IsResolvable = !variableIsPresent && feed != null
                    });
                }
            }

            return templatePackages;
        }
    }
}
