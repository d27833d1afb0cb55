/*
 * Holds the variable set for one deployment of a project into an environment, optionally for a
 * channel and a tenant, and answers which variables apply to a given action and target. Each query
 * builds a scope scenario from the fixed deployment fields plus the action and target, then
 * filters the shared variable set with it. The Update, Replace and status methods write back into
 * that same set. Later queries therefore see values recorded earlier, such as evaluated action
 * variables, output variables and step status codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace Octopus.Core.Model.Variables
{
    public class DeploymentManifest
    {
        readonly VariableSet manifestVariableSet;
        readonly string projectId;
        readonly string environmentId;
        readonly string channelId;
        readonly string tenantId;
        readonly ReferenceCollection tenantTags;
        readonly ITaskContext taskContext;
        /// <summary>
        /// Named from the project, environment, channel and tenant ids, with the word untenanted
        /// when tenantId is null. For ids P and E, a null channel and no tenant, the name is
        /// "DeploymentManifest-P-E--untenanted".
        /// </summary>
        readonly SyncRoot sync;
        
        public DeploymentManifest(VariableSet manifestVariableSet, string projectId, string environmentId, string channelId, string tenantId, ReferenceCollection tenantTags, ITaskContext taskContext)
        {
            this.manifestVariableSet = manifestVariableSet;
            this.projectId = projectId;
            this.environmentId = environmentId;
            this.channelId = channelId;
            this.tenantId = tenantId;
            this.tenantTags = tenantTags;
            this.taskContext = taskContext;
            this.sync = new SyncRoot("DeploymentManifest-" + projectId + "-" + environmentId + "-" + channelId + "-" + (tenantId ?? "untenanted"));
        }

        public VariableSet ManifestVariableSet => manifestVariableSet;

        public VariableDictionary GetVariableDefinitions(DeploymentAction action = null, DeploymentTarget deploymentTarget = null)
        {
            return GetTargetVariables(action, deploymentTarget).ToDictionary();
        }

        public TargetManifest GetTargetManifest(DeploymentAction action, DeploymentTarget deploymentTarget)
        {
            // Only offline drop endpoints supply a password. For any other endpoint or a missing
            // target it is null, and TargetManifest then generates a random key.
            return new TargetManifest(GetTargetVariables(action, deploymentTarget), GetTargetVariablePassword(deploymentTarget));
        }

        string GetTargetVariablePassword(DeploymentTarget deploymentTarget)
        {
            return (deploymentTarget?.Endpoint as OfflineDropEndpoint)?.SensitiveVariablesEncryptionPassword?.Value;
        }

        public VariableCollection GetTargetVariables(DeploymentAction action = null, DeploymentTarget deploymentTarget = null)
        {
            var scenario = BuildDeploymentScenario(action, deploymentTarget);

            var vars = manifestVariableSet.Variables.Select(scenario);
            return vars;
        }

        /// <summary>
        /// Evaluates this action's indexed variables for the given target and stores their resolved
        /// values back into the set, so later steps read the evaluated text rather than the
        /// expression. The dictionary is built once and each value is looked up in it. The action
        /// must not be null, because its name is read.
        /// </summary>
        public void UpdateWithActionEvaluatedVariables(DeploymentAction action, DeploymentTarget deploymentTarget = null)
        {
            var targetVariables = GetTargetVariables(action, deploymentTarget);
            var dict = targetVariables.ToDictionary();
            var indexedVariables = targetVariables
                .Where(v => SpecialVariables.IsIndexedActionVariable(v.Name, action.Name))
                .Select(v => v.DuplicateWithId(b => { b.Value = dict.Get(v.Name); }))
                .ToArray();
            
            manifestVariableSet.AddOrReplaceVariables(indexedVariables);
        }
        
        /// <summary>
        /// Selects the same indexed action variables as UpdateWithActionEvaluatedVariables. Each
        /// lookup goes through GetAfterConvertingToDictionarySlow on the whole collection instead
        /// of one prebuilt dictionary, and each result is written back one at a time.
        /// </summary>
        [Obsolete]
        public void UpdateWithActionEvaluatedVariablesSuperSlow(DeploymentAction action, DeploymentTarget deploymentTarget = null)
        {
            var targetVariables = GetTargetVariables(action, deploymentTarget);

            foreach(var actionVariable in targetVariables.Where(v => SpecialVariables.IsIndexedActionVariable(v.Name, action.Name)))
            {
               var scopedVariable = actionVariable.Duplicate(v => 
                {
                    v.Value = targetVariables.GetAfterConvertingToDictionarySlow(actionVariable.Name);
                });
               manifestVariableSet.AddOrReplaceVariable(scopedVariable);
            }
        }

        /// <summary>
        /// Stores each output variable under the action's indexed output prefix plus "." plus its
        /// name, scoped to User. With a target it adds two more entries: the same key scoped also
        /// to that machine's id, and a key with the target name in brackets, scoped to User only.
        /// For example, a target named web01 gives actionPrefix + "[web01]." + name. All entries
        /// are written in one AddOrReplaceVariables call after the loop.
        /// </summary>
        public void UpdateWithOutputVariables(DeploymentAction action, IEnumerable<OutputVariable> variables, DeploymentTarget deploymentTarget = null)
        {
            var list = new List<VariableDeclaration>();

            foreach (var variable in variables)
            {
                var actionPrefix = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.Output.Prefix, action.Name);

                var key = actionPrefix + "." + variable.Name;
                list.Add(
                    new VariableDeclaration(key, variable.Value, variable.IsSensitive,
                        new ScopeSpecificationBuilder
                        {
                            {ScopeField.User, new ScopeValue(true.ToString())}
                        }));
                
                if(deploymentTarget != null)
                {
                    list.Add(
                    new VariableDeclaration(key, variable.Value, variable.IsSensitive,
                        new ScopeSpecificationBuilder
                        {
                            { ScopeField.User, new ScopeValue(true.ToString()) },
                            { ScopeField.Machine, new ScopeValue(deploymentTarget.Id) }
                        }));

                    var machineSpecificKey = actionPrefix + "[" + deploymentTarget.Name + "]" + "." + variable.Name;
                    list.Add(
                        new VariableDeclaration(machineSpecificKey, variable.Value, variable.IsSensitive,
                            new ScopeSpecificationBuilder
                            {
                                { ScopeField.User, new ScopeValue(true.ToString()) }
                            }));
                }
            }

            manifestVariableSet.AddOrReplaceVariables(list);
        }

        /// <summary>
        /// Appends the given variables rather than replacing same-named ones, and rejects null up
        /// front; the ReplaceGlobal methods below use AddOrReplace instead.
        /// </summary>
        public void UpdateWithGlobalVariables(VariableCollection variables)
        {
            if (variables == null) throw new ArgumentNullException(nameof(variables));
            ManifestVariableSet.AddVariables(variables);
        }

        public void ReplaceGlobalVariables(IReadOnlyCollection<VariableDeclaration> variables)
        {
            ManifestVariableSet.AddOrReplaceVariables(variables.ToList());
        }

        public void ReplaceGlobalVariable(string name, string value, bool isSensitive, ScopeSpecification scope = null)
        {
            var variable = new VariableDeclaration(name, value, isSensitive, scope);
            ManifestVariableSet.AddOrReplaceVariable(variable);
        }

        /// <summary>
        /// Status variables are non-sensitive and carry a Private scope of true, which every
        /// scenario built by BuildDeploymentScenario also carries.
        /// </summary>
        void UpdateWithStatusVariable(string name, string value)
        {
            var variable = new VariableDeclaration(name, value, isSensitive: false,
                scopeSpecification: new ScopeSpecificationBuilder {{ScopeField.Private, new ScopeValue(true.ToString())}});
            ManifestVariableSet.AddOrReplaceVariable(variable);
        }

        public void UpdateStepStatusCode(string stepName, StepStatus statusCode)
        {
            UpdateStepStatus(stepName, SpecialVariables.Step.Status.Code, statusCode.ToString());
        }

        /// <summary>
        /// The name is indexed by the action name before it is stored, so each action keeps its own
        /// value under the same unscoped name.
        /// </summary>
        public void UpdateActionStatus(string actionName, string unscopedVariableName, string value)
        {
            var indexedName = SpecialVariables.IndexActionVariableByKey(unscopedVariableName, actionName);
            UpdateWithStatusVariable(indexedName, value);
        }

        public void UpdateStepStatus(string stepName, string unscopedVariableName, string value)
        {
            var indexedName = SpecialVariables.IndexStepVariableByKey(unscopedVariableName, stepName);
            UpdateWithStatusVariable(indexedName, value);
        }

        /// <summary>
        /// Stores "True" (bool.ToString) under the action-indexed IsSkipped name.
        /// </summary>
        public void SetActionSkipStatus(string actionName)
        {
            var indexedName = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, actionName);
            UpdateWithStatusVariable(indexedName, true.ToString());
        }

        /// <summary>
        /// Uses the same scenario as GetTargetVariables, so the names returned match what that
        /// action and target would see.
        /// </summary>
        public List<string> GetUserVariableNamesThatOverrideNonUserActionVariables(DeploymentAction action = null, DeploymentTarget deploymentTarget = null)
        {
            var scenario = BuildDeploymentScenario(action, deploymentTarget);

            return ManifestVariableSet.Variables.GetUserVariableNamesThatOverrideNonUserActionVariables(scenario).ToList();
        }

        /// <summary>
        /// Every scenario carries User, Project, Environment and Private. Channel, Action, Tenant
        /// with TenantTag, and Machine with Role are added only when the matching value is present,
        /// so a call with no action and no target describes the deployment as a whole.
        /// </summary>
        ScopeScenario BuildDeploymentScenario(DeploymentAction action, DeploymentTarget deploymentTarget)
        {
            var specification = new ScopeSpecificationBuilder
            {
                {ScopeField.User, new ScopeValue(true.ToString())},
                {ScopeField.Project, new ScopeValue(projectId)},
                {ScopeField.Environment, new ScopeValue(environmentId)},
                {ScopeField.Private, new ScopeValue(true.ToString())}
            };

            if (channelId != null)
                specification[ScopeField.Channel] = new ScopeValue(channelId);

            if (action != null)
                specification[ScopeField.Action] = new ScopeValue(action.Id);

            if (tenantId != null)
            {
                specification[ScopeField.Tenant] = new ScopeValue(tenantId);
                specification[ScopeField.TenantTag] = new ScopeValue(tenantTags);
            }

            if (deploymentTarget != null)
            {
                specification[ScopeField.Machine] = new ScopeValue(deploymentTarget.Id);
                specification[ScopeField.Role] = new ScopeValue(deploymentTarget.Roles);

                if (action != null)
                {
                    var scenario = new ScopeSpecificationBuilder()
                    {
                        {ScopeField.Action, new ScopeValue(action.Id)}
                    };

                    var targetRoles = new ScopeScenario(scenario);

                    // Finds the action's TargetRoles variable by matching scopes against a
                    // scenario that holds only the action id, then keeps the target's roles that
                    // the action names. For example, the value "web,db" with target roles Web and
                    // cache gives "web", because Intersect compares without case and returns
                    // entries from the split value. The split does not trim, so "web, db" yields "
                    // db". With no such variable, TargetRole stays unset.
                    var roles = manifestVariableSet.Variables.FirstOrDefault(
                        v => targetRoles.AppliesTo(v.Scope) && v.Name == SpecialVariables.Action.TargetRoles);

                    if (roles != null)
                    {
                        var roleNames = roles.Value.Split(',').Intersect(deploymentTarget.Roles, StringComparer.OrdinalIgnoreCase);
                        specification[ScopeField.TargetRole] = new ScopeValue(roleNames);
                    }

                }
                
            }

            return new ScopeScenario(specification);
        }

        /// <summary>
        /// Carries only a name and returns it from ToString.
        /// </summary>
        class SyncRoot
        {
            string Name { get; }
            public SyncRoot(string name)
            {
                Name = name;
            }
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
