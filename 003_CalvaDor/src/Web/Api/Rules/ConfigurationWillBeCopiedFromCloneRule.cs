/*
 * After a project is stored, copies configuration from another project when the request's clone
 * query value names one. The source's fields are copied onto the new model through a JSON round
 * trip. Name, description, lifecycle and project group are then taken from the request, and
 * ClonedFromProjectId is set. Variables, templates with new ids, steps, channels and triggers are
 * copied. An old-to-new channel id map then rewrites channel references in actions, variable
 * scopes, the release creation strategy and triggers. Finally the variable set, deployment process
 * and project are updated in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTrigger;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ConfigurationWillBeCopiedFromCloneRule : PersistenceRule<Project, ProjectResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public ISinglePartitionPrincipal Principal { get; set; }

        public override string Description => "If an existing project ID is provided in the `clone` parameter, variables and deployment process steps will be copied from it.";

        protected override void AfterStore(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            // The value is read from the query string through a dynamic lookup. When it is absent,
            // empty or whitespace, nothing is copied and only the base AfterStore runs.
            string cloneId = context.Request.Query.clone;

            if (!string.IsNullOrWhiteSpace(cloneId))
            {
                var queryExecutor = Transaction.AsUserWithAllPermissions();
                // The ProjectView check on the source project comes before any of its data is
                // loaded. The queryExecutor created above runs with all permissions and is used
                // for the later loads and writes.
                Principal.VerifyAuthorizedFor(Permission.ProjectView, cloneId, "tenants-*", "projectgroups-*");

                // The source project itself is loaded through Transaction, not through the
                // all-permissions executor.
                var toClone = Transaction.LoadRequired<Project>(cloneId);
                UpdateModelFromClone(model, toClone);

                // we need to update some fields from the user passed in fields as they shouldn't be copied
                UpdateModelWithUserProvidedFields(model, resource, toClone);

                // Source variables are appended to the target set, so variables already in the new
                // project's set are kept.
                var variablesToClone = queryExecutor.LoadRequired<VariableSet>(toClone.VariableSetId);
                var targetVars = queryExecutor.LoadRequired<VariableSet>(model.VariableSetId);
                targetVars.Variables.AddRange(variablesToClone.Variables);

                // Templates are cleared after the JSON copy and rebuilt as duplicates with new
                // GUID ids, so the new project shares no template ids with the source.
                model.Templates.Clear();
                foreach (var originalParamter in toClone.Templates)
                {
                    var actionTemplateParameter = originalParamter.Duplicate();
                    actionTemplateParameter.Id = Guid.NewGuid().ToString();
                    model.Templates.Add(actionTemplateParameter);
                }
                    

                var stepsToClone = queryExecutor.LoadRequired<DeploymentProcess>(toClone.DeploymentProcessId);
                var target = queryExecutor.LoadRequired<DeploymentProcess>(model.DeploymentProcessId);
                // Each step is duplicated before being appended. At this point the action channel
                // ids still point at the source project's channels.
                target.Steps.AddRange(stepsToClone.Steps.Select(s => s.Duplicate()));

                // Channels must be cloned before any remapping, because this map is the only link
                // from source channel ids to new ones. Each indexer lookup into it throws
                // KeyNotFoundException for an id it does not contain.
                var channelIdMap = CloneChannels(queryExecutor, toClone.Id, model.Id);

                // If cloning process steps, also update the channel ids to use the
                // new cloned channels.
                foreach (var action in target.Steps.SelectMany((DeploymentStep step) => step.Actions))
                    action.Channels.ReplaceAll(action.Channels.Select((string channelId) => channelIdMap[channelId]).ToList());
                // Example: a variable scoped to source channels A and B ends up scoped to their
                // clones A' and B'.
                MapChannelIdsOnVariableScopes(targetVars, channelIdMap);

                // The null-conditional skips remapping when the project has no release creation
                // strategy or the strategy has no channel.
                if (model.ReleaseCreationStrategy?.ChannelId != null)
                {
                    model.ReleaseCreationStrategy.ChannelId = channelIdMap[model.ReleaseCreationStrategy.ChannelId];
                }

                // Triggers are cloned after channels so their channel ids can be remapped before
                // insert.
                CloneProjectTriggers(queryExecutor, toClone.Id, model.Id, channelIdMap);

                // Nothing cloned onto the variable set, process or project is saved until these
                // updates. Cloned channels and triggers were already inserted.
                queryExecutor.Update(targetVars);
                queryExecutor.Update(target);
                queryExecutor.Update(model);
            }

            // The base hook runs whether or not a clone was requested.
            base.AfterStore(model, resource, context);
        }

        /// <summary>
        /// Runs after UpdateModelFromClone, so these request values override the copied ones.
        /// </summary>
        static void UpdateModelWithUserProvidedFields(Project model, ProjectResource resource, Project toClone)
        {
            model.Name = resource.Name;
            model.Description = resource.Description;
            model.LifecycleId = resource.LifecycleId;
            model.ProjectGroupId = resource.ProjectGroupId;
            model.ClonedFromProjectId = toClone.Id;
        }

        /// <summary>
        /// Serialises the source to JSON and swaps in the new project's Id, VariableSetId,
        /// DeploymentProcessId and Slug. It then populates the model from that JSON, so every other
        /// serialised field takes the source's value while the project keeps its own identity and
        /// linked documents.
        /// </summary>
        static void UpdateModelFromClone(Project model, Project toClone)
        {
            var copy = JObject.Parse(JsonConvert.SerializeObject(toClone));
            // we don't want to copy some fields
            copy["Id"] = model.Id;
            copy["VariableSetId"] = model.VariableSetId;
            copy["DeploymentProcessId"] = model.DeploymentProcessId;
            copy["Slug"] = model.Slug;

            JsonConvert.PopulateObject(copy.ToString(), model);
        }

        /// <summary>
        /// Each variable with a channel scope is replaced by a duplicate made through
        /// DuplicateWithId that carries the remapped scope values.
        /// </summary>
        protected static void MapChannelIdsOnVariableScopes(VariableSet targetVars, IDictionary<string, string> channelIdMap)
        {
            foreach (var variable in targetVars.Variables.Where(s => s.Scope.ContainsKey(ScopeField.Channel)))
            {
                var newIds = variable.Scope[ScopeField.Channel].Select((channelId) => channelIdMap[channelId]).ToArray();
                targetVars.Variables.Replace(variable,
                    variable.DuplicateWithId((v) => v.Scope[ScopeField.Channel] = new ScopeValue(newIds)));
            }
        }

        /// <summary>
        /// Inserts a duplicate of each source channel under the new project id. It returns a map
        /// from each source channel id to the clone's Id, read after the insert.
        /// </summary>
        static IDictionary<string, string> CloneChannels(IOctopusQueryExecutor transaction, string originalProjectId, string clonedProjectId)
        {
            var channelsToClone = transaction.Query<Channel>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", originalProjectId).ToList();
            var channelIdMap = new Dictionary<string, string>();
            foreach (var channelToClone in channelsToClone)
            {
                var clonedChannel = channelToClone.Duplicate();
                clonedChannel.ProjectId = clonedProjectId;
                transaction.Insert(clonedChannel);
                channelIdMap[channelToClone.Id] = clonedChannel.Id;
            }

            return channelIdMap;
        }

        /// <summary>
        /// Each source trigger is duplicated for the new project, has its channel remapped, and is
        /// then inserted.
        /// </summary>
        static void CloneProjectTriggers(IOctopusQueryExecutor transaction, string originalProjectId, string clonedProjectId, IDictionary<string, string> channelIdMap)
        {
            var triggersToClone = transaction.Query<ProjectTrigger>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", originalProjectId).ToList();

            foreach (var triggerToClone in triggersToClone)
            {
                var clonedTrigger = triggerToClone.Duplicate(clonedProjectId);
                MapChannelIdOnTrigger(clonedTrigger, channelIdMap);
                transaction.Insert(clonedTrigger);
            }
        }

        /// <summary>
        /// Only a trigger whose action is a ScopedDeploymentAction with a non-empty ChannelId is
        /// changed. Other triggers keep their action as duplicated.
        /// </summary>
        protected static void MapChannelIdOnTrigger(ProjectTrigger trigger, IDictionary<string, string> channelIdMap)
        {
            var action = trigger.Action as ScopedDeploymentAction;
            if (action != null && !string.IsNullOrEmpty(action.ChannelId))
            {
                action.ChannelId = channelIdMap[action.ChannelId];
            }
        }
    }
}
