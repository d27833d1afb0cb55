using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Deletion
{
    /// <summary>
    /// Decorates the inner veto check with channel rules. It throws DomainException to stop the
    /// delete and returns normally to allow it.
    /// </summary>
    public class ChannelDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<Channel, string>
    {
        private readonly IDocumentDeletionVetoCheck<Channel, string> inner;
        private readonly IDocumentStore<Channel, string> channelDocumentStore;
        private readonly IDocumentStore<Project, string> projectStore;
        private readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        private readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;

        public ChannelDeletionVetoCheckDecorator(
            IDocumentDeletionVetoCheck<Channel, string> inner,
            IDocumentStore<Channel, string> channelDocumentStore,
            IDocumentStore<Project, string> projectStore,
            IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore)
        {
            this.inner = inner;
            this.channelDocumentStore = channelDocumentStore;
            this.projectStore = projectStore;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.deploymentProcessStore = deploymentProcessStore;
        }

        public async ValueTask EnsureCanBeDeleted(Channel model, CancellationToken cancellationToken)
        {
            // The cheap in-memory checks come first, before any store query or the inner check
            // runs.
            if (model.IsDefault)
            {
                throw new DomainException("You cannot delete the default channel.");
            }

            var channels = await channelDocumentStore.GetForProjectAsync(model.ProjectId, QueryOptions.AsUserWithAllPermissions(), cancellationToken);
            // A project must keep at least one channel. When this is the last one, Count is 1
            // because it includes the channel being deleted.
            if (channels.Count == 1)
            {
                throw new DomainException("You cannot delete the only remaining channel");
            }

            await inner.EnsureCanBeDeleted(model, cancellationToken);

            await EnsureUnusedInProjectStrategy(model, cancellationToken);
        }

        async Task EnsureUnusedInProjectStrategy(Channel channel, CancellationToken cancellationToken)
        {
            // Git-backed projects are skipped here; these strategy settings are not checked for
            // them.
            var project = await projectStore.AsUserWithAllPermissions().GetAsync(channel.ProjectId.Value, cancellationToken);

            if (project.PersistenceSettings is GitPersistenceSettings)
            {
                return;
            }

            var referencedActionIdsOrNames = new List<string>();
            var referencedByReleaseCreation = false;
            var referencedByVersioningStrategy = false;

            var actionReferencedInRuleAction = project.ReleaseCreationStrategy?.ReleaseCreationPackage?.DeploymentActionId;
            if (actionReferencedInRuleAction != null)
            {
                referencedByReleaseCreation = true;
                referencedActionIdsOrNames.Add(actionReferencedInRuleAction.Value);
            }

            // AsSync blocks on the lookup even though the method itself is async.
            var deploymentSettings = deploymentSettingsDocumentStore
                .Get(DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), QueryOptions.AsUserWithAllPermissions(), cancellationToken)
                .AsSync();

            var actionReferencedInVersionStrategy = deploymentSettings.VersioningStrategy.DonorPackage?.DeploymentActionId;
            if (actionReferencedInVersionStrategy != null)
            {
                referencedByVersioningStrategy = true;
                referencedActionIdsOrNames.Add(actionReferencedInVersionStrategy.Value);
            }

            // When neither release creation nor versioning names an action, nothing can depend on
            // this channel, so the process is not loaded.
            if (referencedActionIdsOrNames.Count == 0)
            {
                // No Actions reference this strategy, Strategy not in use, so allow the delete
                return;
            }

            // OK, at this point we have something referencing this channel in the project strategy settings, so we need to do a more
            // complicated check to see how our action ids map to our actions, this check needs the deployment process.
            var deploymentProcess = await deploymentProcessStore.AsUserWithAllPermissions().GetAsync(DeploymentProcessDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);

            // If all of our related actions are not the same as the strategy - then no more checking is required!
            // Else the actions matter so now we must look through the process and make an assessment about what actions
            // we have to determine if our Channel is in use
            if (deploymentProcess.RelatedDocuments.All(r => r.Item1 != channel.Id))
            {
                return;
            }

            // When a step has a single action for a particular channel and we are about to delete it - we should prevent
            // this as we can't have a strategy that references no actions etc etc. ARC doesn't quite apply here as we just need
            // to match by id/name to see if it's being used.
            // If we want to support multiple actions it gets a lot more complicated - as eventual action resolution
            // takes a certain amount of channel and environment matching.
            foreach (var step in deploymentProcess.GetResolvedSteps())
            {
                foreach (var action in step.Actions)
                {
                    // The delete is blocked only when a referenced action, matched by id or by
                    // name, is scoped to this channel alone. An action with several channels still
                    // keeps one channel after the delete.
                    if (action.Channels.Count == 1 &&
                        referencedActionIdsOrNames.Any(a => action.Id == a || action.Name == a) &&
                        action.Channels.Single().Value == channel.Id)
                    {
                        var explanation = new StringBuilder();
                        explanation.AppendLine($"The channel you are about to remove is used by step '{step.Name}'.");
                        if (referencedByReleaseCreation)
                        {
                            explanation.AppendLine("This step is referenced by Automatic Release Creation in the project triggers page.");
                        }
                        if (referencedByVersioningStrategy)
                        {
                            // The "also" wording is used when both settings apply, so the second
                            // sentence reads on from the first.
                            explanation.AppendLine($"This step is {(referencedByReleaseCreation ? "also " : string.Empty)}referenced by the Release Versioning in the project setting page.");
                        }

                        explanation.Append(
                            $"You need to first update {((referencedByReleaseCreation && referencedByVersioningStrategy) ? "these settings" : "this setting")} before you can delete it.");
                        throw new DomainException(explanation.ToString());
                    }
                }
            }
        }
    }
}
