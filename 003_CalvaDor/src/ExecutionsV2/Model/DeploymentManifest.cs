/*
 * Keeps one deployment's variable collection together with its project, environment, channel,
 * tenant and tenant-tag identifiers, and produces the variable view for a given action, target and
 * process. Every read goes through the private GetTargetVariables, which builds a ScopeScenario in
 * BuildDeploymentScenario and passes it to Variables.Select; results come back as a collection, as
 * a dictionary (optionally masked), or as a TargetManifest carrying the target's encryption key.
 * Every write changes the same Variables instance in place: action output variables, step and
 * action status codes, skip flags, evaluated indexed action variables and global variables.
 * Because reads select from the collection that writes have changed, values recorded for earlier
 * actions are visible when later actions are selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Variables;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using TargetManifest = CalvaDor.Orchestration.ServerTasks.TargetManifest;

namespace CalvaDor.ExecutionsV2.Model
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class DeploymentManifest : IDeepCloneable<DeploymentManifest>, IEquatable<DeploymentManifest>
    {
        /// <summary>
        /// The arguments are assigned directly, with no null checks, so the VariableCollection
        /// passed in is the instance every later update method mutates. ChannelId and TenantId may
        /// be null, since BuildDeploymentScenario only adds their scope fields when they are set.
        /// </summary>
        public DeploymentManifest(VariableCollection variables, ProjectId projectId, DeploymentEnvironmentId environmentId, ChannelId channelId, TenantId tenantId, ReferenceCollection tenantTags)
        {
            Variables = variables;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            ChannelId = channelId;
            TenantId = tenantId;
            TenantTags = tenantTags;
        }

        /// <summary>
        /// Shared, mutable state: the update methods below add to or replace entries in this
        /// collection, and each later selection reads the changed contents.
        /// </summary>
        public VariableCollection Variables { get; private set; }
        public ProjectId ProjectId { get; private set; }
        public DeploymentEnvironmentId EnvironmentId { get; private set; }
        public ChannelId ChannelId { get; private set; }
        public TenantId TenantId { get; private set; }
        public ReferenceCollection TenantTags { get; private set; }

        /// <summary>
        /// Selects exactly as GetVariableDefinitions does, but runs MaskAnySensitiveVariables on
        /// the selected collection before flattening it to a dictionary.
        /// </summary>
        public VariableDictionary GetMaskedVariableDefinitions(BaseTagTesterFactory tagTesterFactory, INamedAction? action = null, ExecutionsDeploymentTarget? deploymentTarget = null, ExecutionProcess? process = null)
        {
            var maskedTargetVariables = GetTargetVariables(tagTesterFactory, action, deploymentTarget, process).MaskAnySensitiveVariables();
            return maskedTargetVariables.ToDictionary();
        }

        public VariableDictionary GetVariableDefinitions(BaseTagTesterFactory tagTesterFactory, INamedAction? action = null, ExecutionsDeploymentTarget? deploymentTarget = null, ExecutionProcess? process = null)
        {
            var targetVariables = GetTargetVariables(tagTesterFactory, action, deploymentTarget: deploymentTarget, process: process);

            return targetVariables.ToDictionary();
        }

        /// <summary>
        /// The selected variables are paired with the target's EncryptionKey, which is null when no
        /// deployment target is given.
        /// </summary>
        public TargetManifest GetTargetManifest(INamedAction action, ExecutionsDeploymentTarget? deploymentTarget, ExecutionProcess process, BaseTagTesterFactory tagTesterFactory)
        {
            var deploymentVariables = GetTargetVariables(tagTesterFactory, action, deploymentTarget, process);
            return new TargetManifest(deploymentVariables, deploymentTarget?.EncryptionKey);
        }

        /// <summary>
        /// This overload takes raw ids, so no process-template-consuming action name reaches the
        /// scenario and the ProcessTemplateConsumingAction scope field is never set.
        /// </summary>
        public TargetManifest GetTargetManifest(BaseTagTesterFactory tagTesterFactory, ExecutionsDeploymentTarget? deploymentTarget, string? actionId = null, string? processOwnerId = null)
        {
            var deploymentVariables = this.GetTargetVariables(tagTesterFactory, actionId: actionId, deploymentTarget: deploymentTarget, processOwnerId: processOwnerId);
            return new TargetManifest(deploymentVariables, deploymentTarget?.EncryptionKey);
        }

        /// <summary>
        /// Reduces the action and process to their Id and OwnerId, and derives the
        /// template-consuming name from the action's concrete type, before delegating to the
        /// private overload.
        /// </summary>
        public VariableCollection GetTargetVariables(BaseTagTesterFactory tagTesterFactory, INamedAction? action = null, ExecutionsDeploymentTarget? deploymentTarget = null, ExecutionProcess? process = null)
        {
            var processTemplateConsumingActionName = GetProcessTemplateConsumingActionName(action);
            return GetTargetVariables(tagTesterFactory, action?.Id, deploymentTarget, process?.OwnerId, processTemplateConsumingActionName);
        }

        /// <summary>
        /// Failures inside the try are returned rather than thrown, and null means success;
        /// exceptions from GetTargetVariables or ToDictionary above the try still propagate to the
        /// caller.
        /// </summary>
        public Exception? UpdateWithActionEvaluatedVariables(INamedAction action, BaseTagTesterFactory tagTesterFactory, ExecutionsDeploymentTarget? deploymentTarget = null, ExecutionProcess? process = null)
        {
            var targetVariables = GetTargetVariables(tagTesterFactory, action, deploymentTarget, process);

            // The dictionary is built once and reused for every lookup, instead of being rebuilt
            // for each variable as the obsolete variant below does.
            var targetVariablesDictionary = targetVariables.ToDictionary();

            try
            {
                // Only variables whose names are indexed by this action's Name are kept; each is
                // copied through DuplicateWithId with its Value replaced by the dictionary lookup
                // of its own name.
                var variables = targetVariables.Where(v => SpecialVariables.IsIndexedActionVariable(v.Name, action.Name))
                    .Select(v => v.DuplicateWithId(b => b.Value = targetVariablesDictionary.Get(v.Name))).ToArray();

                // Writing the copies back means later selections read the looked-up values rather
                // than the original declarations.
                Variables.AddOrReplaceRange(variables);
            }
            catch (Exception ex)
            {
                // A lookup failure surfaces while ToArray runs, before AddOrReplaceRange is
                // called, so Variables is left unchanged in that case.
                return ex;
            }

            return null;
        }

        /// <summary>
        /// No process is passed here, so the ProcessOwner scope falls back to "True". The
        /// dictionary is rebuilt for each matching variable, each replacement is written
        /// separately, and exceptions are not caught.
        /// </summary>
        [Obsolete]
        public void UpdateWithActionEvaluatedVariablesSuperSlow(INamedAction action, BaseTagTesterFactory tagTesterFactory, ExecutionsDeploymentTarget? deploymentTarget = null)
        {
            var targetVariables = GetTargetVariables(tagTesterFactory, action, deploymentTarget);

            foreach (var actionVariable in targetVariables.Where(v => SpecialVariables.IsIndexedActionVariable(v.Name, action.Name)))
            {
                var newVariable = actionVariable.Duplicate(v => v.Value = targetVariables.GetAfterConvertingToDictionarySlow(actionVariable.Name));
                Variables.AddOrReplace(newVariable);
            }
        }

        /// <summary>
        /// For each output, declarations are built under several names, all scoped Mandatory =
        /// True, and added in one AddOrReplaceRange at the end. Example: template-consuming name
        /// "Usage" and action "Usage-Deploy" give step name "Deploy", and the output is also stored
        /// under names indexed by "Deploy" and by the usage and step together.
        /// </summary>
        public void UpdateWithOutputVariables(INamedAction action, IEnumerable<OutputVariable> variables, ExecutionsDeploymentTarget? deploymentTarget)
        {
            var outputVariables = new List<VariableDeclaration>();

            foreach (var variable in variables)
            {
                var variableName = SpecialVariables.GetIndexedActionOutputVariable(action.Name, variable.Name);
                // The base declaration carries only the Mandatory scope, and
                // BuildDeploymentScenario always puts Mandatory = True into its scenario.
                outputVariables.Add(new VariableDeclaration(variableName!, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) } }));

                // If this action was created from a process template, create an additional set of output variables indexed by the step name instead of the action name
                var processTemplateConsumingActionName = GetProcessTemplateConsumingActionName(action);

                // Both the non-blank name and the "<name>-" prefix on the action name are
                // required; otherwise only the names indexed by action name are produced.
                if (!string.IsNullOrWhiteSpace(processTemplateConsumingActionName) && action.Name.StartsWith(processTemplateConsumingActionName + "-"))
                {
                    var processTemplateUsagesActionPrefix = processTemplateConsumingActionName;
                    // Skips the prefix and its hyphen: for "Usage" (5 characters) and
                    // "Usage-Deploy", Substring(6) gives "Deploy".
                    var processTemplateStepName = action.Name.Substring(processTemplateUsagesActionPrefix.Length + 1);
                    var processTemplateStepNameOutputVariable = SpecialVariables.GetIndexedActionOutputVariable(processTemplateStepName, variable.Name);
                    var actionVariableScopedByProcessTemplateStepName = SpecialVariables.ReindexIndexedActionVariableByProcessTemplateStepName(variableName!, processTemplateStepName);
                    var usageVariableScopedByProcessTemplateUsageAndStepNames = SpecialVariables.ReindexIndexedActionVariableByProcessTemplateUsageAndStepNames(variableName!, processTemplateUsagesActionPrefix, processTemplateStepName);

                    // The template names are only added when both reindexed names can be formed;
                    // the per-machine variables below are still added either way.
                    if (actionVariableScopedByProcessTemplateStepName is not null && usageVariableScopedByProcessTemplateUsageAndStepNames is not null)
                    {
                        // The step-name and action-reindexed declarations also carry
                        // ProcessTemplateConsumingAction = prefix, a field the scenario only sets
                        // when an action has a non-blank template-consuming name.
                        outputVariables.Add(new VariableDeclaration(processTemplateStepNameOutputVariable!, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.ProcessTemplateConsumingAction, new ScopeValue(processTemplateUsagesActionPrefix) } }));
                        outputVariables.Add(new VariableDeclaration(actionVariableScopedByProcessTemplateStepName, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.ProcessTemplateConsumingAction, new ScopeValue(processTemplateUsagesActionPrefix) } }));
                        // This name already contains both the usage and the step, so only the
                        // Mandatory scope is added.
                        outputVariables.Add(new VariableDeclaration(usageVariableScopedByProcessTemplateUsageAndStepNames, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) } }));
                    }
                }

                // A second declaration under the same action-indexed name is scoped to this
                // target's Id, alongside the Mandatory-only one built above.
                if (deploymentTarget != null) // Per machine variables
                {
                    outputVariables.Add(new VariableDeclaration(variableName!, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.Machine, new ScopeValue(deploymentTarget.Id) } }));
                    var unIndexedVariableName = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.Output.Prefix.Name, action.Name);
                    // Appends the target name in brackets, then the output name: target "web01"
                    // and output "Result" give the action-indexed prefix followed by
                    // "[web01].Result".
                    var perMachineIndexedOutputVariableName = unIndexedVariableName + "[" + deploymentTarget.Name + "]." + variable.Name;

                    // The target name is part of this name, so no Machine scope is added.
                    outputVariables.Add(new VariableDeclaration(perMachineIndexedOutputVariableName, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) } }));

                    // If this action was created from a process template, create an additional set of output variables indexed by the step name instead of the action name
                    if (!string.IsNullOrWhiteSpace(processTemplateConsumingActionName) && action.Name.StartsWith(processTemplateConsumingActionName + "-"))
                    {
                        var processTemplateUsagesActionPrefix = processTemplateConsumingActionName;
                        var processTemplateStepName = action.Name.Substring(processTemplateUsagesActionPrefix.Length + 1);
                        var processTemplateStepNameOutputVariable = SpecialVariables.GetIndexedActionOutputVariable(processTemplateStepName, variable.Name);
                        var actionVariableScopedByProcessTemplateStepName = SpecialVariables.ReindexIndexedActionVariableByProcessTemplateStepName(variableName!, processTemplateStepName);
                        var usageVariableScopedByProcessTemplateUsageAndStepNames = SpecialVariables.ReindexIndexedActionVariableByProcessTemplateUsageAndStepNames(variableName!, processTemplateUsagesActionPrefix, processTemplateStepName);

                        if (actionVariableScopedByProcessTemplateStepName is not null && usageVariableScopedByProcessTemplateUsageAndStepNames is not null)
                        {
                            // These mirror the template declarations above, with Machine scope
                            // added for this target.
                            outputVariables.Add(new VariableDeclaration(processTemplateStepNameOutputVariable!, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.Machine, new ScopeValue(deploymentTarget.Id) }, { ScopeField.ProcessTemplateConsumingAction, new ScopeValue(processTemplateUsagesActionPrefix) } }));
                            outputVariables.Add(new VariableDeclaration(actionVariableScopedByProcessTemplateStepName, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.Machine, new ScopeValue(deploymentTarget.Id) }, { ScopeField.ProcessTemplateConsumingAction, new ScopeValue(processTemplateUsagesActionPrefix) } }));
                            outputVariables.Add(new VariableDeclaration(usageVariableScopedByProcessTemplateUsageAndStepNames, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.Machine, new ScopeValue(deploymentTarget.Id) } }));

                            // Builds the per-machine name again, this time indexed by the template
                            // step name instead of the full action name.
                            var indexedUnIndexedVariableName = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.Output.Prefix.Name, processTemplateStepName);
                            var processTemplateStepNamePerMachineIndexedOutputVariableName = indexedUnIndexedVariableName + "[" + deploymentTarget.Name + "]." + variable.Name;
                            var actionVariableScopedByProcessTemplateStepNamePerMachineIndexedOutputVariableName = SpecialVariables.ReindexIndexedActionVariableByProcessTemplateStepName(perMachineIndexedOutputVariableName, processTemplateStepName);
                            var usageVariableScopedByPerMachineIndexedOutputVariableName = SpecialVariables.ReindexIndexedActionVariableByProcessTemplateUsageAndStepNames(perMachineIndexedOutputVariableName, processTemplateUsagesActionPrefix, processTemplateStepName);

                            // The reindexed per-machine names are added only when both can be
                            // formed from the per-machine name.
                            if (actionVariableScopedByProcessTemplateStepNamePerMachineIndexedOutputVariableName is not null && usageVariableScopedByPerMachineIndexedOutputVariableName is not null)
                            {
                                // The target is identified by the name itself, so these carry no
                                // Machine scope; the step-indexed ones keep the template usage
                                // scope.
                                outputVariables.Add(new VariableDeclaration(actionVariableScopedByProcessTemplateStepNamePerMachineIndexedOutputVariableName, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.ProcessTemplateConsumingAction, new ScopeValue(processTemplateUsagesActionPrefix) } }));
                                outputVariables.Add(new VariableDeclaration(processTemplateStepNamePerMachineIndexedOutputVariableName, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) }, { ScopeField.ProcessTemplateConsumingAction, new ScopeValue(processTemplateUsagesActionPrefix) } }));
                                outputVariables.Add(new VariableDeclaration(usageVariableScopedByPerMachineIndexedOutputVariableName, variable.Value, variable.IsSensitive, new ScopeSpecificationBuilder { { ScopeField.Mandatory, new ScopeValue(true.ToString()) } }));
                            }
                        }
                    }
                }
            }

            // Nothing is written until every output has been processed, so an exception part way
            // through the loop leaves Variables unchanged.
            this.Variables.AddOrReplaceRange(outputVariables);
        }

        /// <summary>
        /// Null is rejected explicitly. AddRange appends rather than replacing existing entries,
        /// unlike ReplaceGlobalVariables.
        /// </summary>
        public void UpdateWithGlobalVariables(VariableCollection variables)
        {
            if (variables == null)
                throw new ArgumentNullException(nameof(variables));

            Variables.AddRange(variables);
        }

        /// <summary>
        /// Copies the given declarations into a list and adds or replaces them in the shared
        /// collection.
        /// </summary>
        public void ReplaceGlobalVariables(IReadOnlyCollection<VariableDeclaration> variables)
        {
            Variables.AddOrReplaceRange(variables.ToList());
        }

        /// <summary>
        /// The optional scope is passed to the declaration as given, null included.
        /// </summary>
        public void ReplaceGlobalVariable(string name, string value, bool isSensitive, ScopeSpecification scope = null)
        {
            Variables.AddOrReplace(new VariableDeclaration(name, value, isSensitive, scope));
        }

        /// <summary>
        /// AddOrUpdate receives the updateCurrentValue callback together with the new declaration.
        /// </summary>
        public void AddOrUpdateGlobalVariable(string name, string value, bool isSensitive, Func<string, string> updateCurrentValue, ScopeSpecification scope = null)
        {
            Variables.AddOrUpdate(new VariableDeclaration(name, value, isSensitive, scope), updateCurrentValue);
        }

        /// <summary>
        /// Status variables are never sensitive and are scoped Status = True, which
        /// BuildDeploymentScenario always includes, so they are selected for every action and
        /// target.
        /// </summary>
        void UpdateWithStatusVariable(string name, string value)
        {
            Variables.AddOrReplace(new VariableDeclaration(name, value, false, new ScopeSpecificationBuilder { { ScopeField.Status, new ScopeValue(true.ToString()) } }));
        }

        /// <summary>
        /// Stores the enum member's name, obtained with ToString, under the status-code name
        /// indexed by this step.
        /// </summary>
        public void UpdateStepStatusCode(string stepName, StepStatus statusCode)
        {
            UpdateStepStatus(stepName, SpecialVariables.Step.Status.Code, statusCode.ToString());
        }

        /// <summary>
        /// Stores the enum member's name under the status-code name indexed by this action.
        /// </summary>
        public void UpdateActionStatusCode(string actionName, ActionStatus statusCode)
        {
            UpdateActionStatus(actionName, SpecialVariables.Action.Status.Code, statusCode.ToString());
        }

        public void UpdateActionStatus(string actionName, string unscopedVariableName, string value)
        {
            // The name is indexed by the action name, while UpdateStepStatus indexes by the step
            // name.
            var variableName = SpecialVariables.IndexActionVariableByKey(unscopedVariableName, actionName);
            UpdateWithStatusVariable(variableName, value);
        }

        public void UpdateStepStatus(string stepName, string unscopedVariableName, string value)
        {
            var variableName = SpecialVariables.IndexStepVariableByKey(unscopedVariableName, stepName);
            UpdateWithStatusVariable(variableName, value);
        }

        public void SetActionSkipStatus(string actionName)
        {
            // The skip flag is stored as the string "True" with the same status scoping.
            var variableName = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, actionName);
            UpdateWithStatusVariable(variableName, true.ToString());
        }

        /// <summary>
        /// returns a list of variable names that are overriding non-user-declared action-specific redefinition e.g. a user-declared global variable overriding the name of a specific action specific variable e.g. Octopus.Action[xxx].Name
        /// </summary>
        public List<string> GetUserVariableNamesThatOverrideNonUserActionVariables(BaseTagTesterFactory tagTesterFactory, INamedAction? action = null, ExecutionsDeploymentTarget? deploymentTarget = null, ExecutionProcess? process = null)
        {
            // Uses the same scenario that selection uses, so the names reported are those
            // overriding in that selection.
            var scenario = BuildDeploymentScenario(action, deploymentTarget, process, tagTesterFactory);
            return Variables.GetUserVariableNamesThatOverrideNonUserActionVariables(scenario, tagTesterFactory).ToList();
        }

        VariableCollection GetTargetVariables(BaseTagTesterFactory tagTesterFactory, string? actionId = null, ExecutionsDeploymentTarget? deploymentTarget = null, string? processOwnerId = null, string? processTemplateConsumingActionName = null)
        {
            var scenario = BuildDeploymentScenario(actionId, deploymentTarget, processOwnerId, processTemplateConsumingActionName, tagTesterFactory);

            // Core read path: every public getter ends here, and no entries are changed.
            return Variables.Select(scenario, tagTesterFactory);
        }

        ScopeScenario BuildDeploymentScenario(INamedAction? action, ExecutionsDeploymentTarget? deploymentTarget, ExecutionProcess? process, BaseTagTesterFactory tagTesterFactory)
        {
            // Reduces the action and process to identifiers before delegating to the overload
            // below.
            var processTemplateConsumingActionName = GetProcessTemplateConsumingActionName(action);
            return BuildDeploymentScenario(action?.Id, deploymentTarget, process?.OwnerId, processTemplateConsumingActionName, tagTesterFactory);
        }

        ScopeScenario BuildDeploymentScenario(string? actionId, ExecutionsDeploymentTarget? deploymentTarget, string? processOwnerId, string? processTemplateConsumingActionName, BaseTagTesterFactory tagTesterFactory)
        {
            // Mandatory, Status, Step, IncludeCustomScopes, Private and User are always "True";
            // ProcessOwner falls back to "True" when no owner id is given.
            var scenario = new ScopeSpecificationBuilder
            {
                [ScopeField.Mandatory] = new ScopeValue(true.ToString()),
                [ScopeField.Project] = new ScopeValue(ProjectId.Value),
                [ScopeField.Environment] = new ScopeValue(EnvironmentId.Value),
                [ScopeField.Status] = new ScopeValue(true.ToString()),
                [ScopeField.Step] = new ScopeValue(true.ToString()),
                [ScopeField.IncludeCustomScopes] = new ScopeValue(true.ToString()),
                [ScopeField.ProcessOwner] = new ScopeValue(processOwnerId ?? true.ToString()),
                [ScopeField.Private] = new ScopeValue(true.ToString()),
                [ScopeField.User] = new ScopeValue(true.ToString())
            };

            // Channel, action, tenant and machine fields are added only when their values exist.
            if (ChannelId != null)
                scenario[ScopeField.Channel] = new ScopeValue(ChannelId.Value);

            if (actionId != null)
                scenario[ScopeField.Action] = new ScopeValue(actionId);

            if (TenantId != null)
            {
                scenario[ScopeField.Tenant] = new ScopeValue(TenantId.Value);
                // Tenant tags enter the scenario only together with a tenant id.
                scenario[ScopeField.TenantTag] = new ScopeValue(TenantTags);
            }

            if (deploymentTarget != null)
            {
                scenario[ScopeField.Machine] = new ScopeValue(deploymentTarget.Id);
                // The target's full role list goes into Role; ActionTargetRole below narrows it to
                // the roles the action names.
                scenario[ScopeField.Role] = new ScopeValue(deploymentTarget.Roles);

                if (actionId != null)
                {
                    // This scenario holds only the Action field and is used just to find the
                    // action's target-roles variable.
                    var actionScenario = new ScopeScenario(new ScopeSpecificationBuilder
                    {
                        { ScopeField.Action, new ScopeValue(actionId) }
                    });
                    // The first variable in collection order with the target-roles name whose
                    // scope applies to the action-only scenario is used.
                    var targetRolesVariable = Variables
                        .FirstOrDefault(v => actionScenario.AppliesTo(v.Scope, tagTesterFactory) && v.Name == SpecialVariables.Action.TargetRoles);

                    // If no such variable exists or its value is null, ActionTargetRole stays
                    // unset.
                    if (targetRolesVariable?.Value is not null)
                    {
                        // Splits on commas without trimming and keeps the entries that match a
                        // target role case-insensitively. Example: "web,db" with target roles
                        // ["Web","cache"] gives ["web"]; an entry " db" would not match "db".
                        var targetRoles = targetRolesVariable.Value
                            .Split(',')
                            .Intersect(deploymentTarget.Roles, StringComparer.OrdinalIgnoreCase);
                        scenario[ScopeField.ActionTargetRole] = new ScopeValue(targetRoles);
                    }
                }
            }

            // Null, empty or whitespace names leave the field out of the scenario.
            if (!string.IsNullOrWhiteSpace(processTemplateConsumingActionName))
                scenario[ScopeField.ProcessTemplateConsumingAction] = new ScopeValue(processTemplateConsumingActionName);

            return new ScopeScenario(scenario);
        }

        /// <summary>
        /// Only PlannedAction and ExecutionAction carry a template-consuming name; a null action or
        /// any other type gives null.
        /// </summary>
        string? GetProcessTemplateConsumingActionName(INamedAction? action)
        {
            return action switch
            {
                PlannedAction plannedAction => plannedAction.ProcessTemplateConsumingActionName,
                ExecutionAction serverTaskAction => serverTaskAction.ProcessTemplateConsumingActionName,

                _ => null
            };
        }
    }
}
