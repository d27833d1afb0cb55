/*
 * Builds a deployment preview for one release process in one environment, with an optional tenant.
 * It loads the environment's enabled deployment targets once. Each qualifying action is then
 * matched to targets by its roles and the tenant, and the preview records machine names, health
 * and unavailable targets. Next it gathers library variable set variables and works out which
 * variables prompt for input. Those prompts become a form with labels, display settings and
 * default values, and the environment's guided failure setting is copied onto the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Variables;

namespace CalvaDor.Web.Api.Actions.Releases
{
    /// <summary>
    /// Holds no state; the generic static method is the only public entry point, and TResource
    /// picks the concrete preview type that is filled in.
    /// </summary>
    public class PreviewResourceCreator
    {
        public static TResource CreatePreviewResource<TResource>(IProcess releaseProcess,
            bool includeDisabledSteps,
            DeploymentEnvironmentBase environment,
            ReadOnlyVariableCollection projectVariables,
            Tenant tenant,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            Func<DeploymentAction, bool> appliesToScenario,
            IEnumerable<string> libraryVariableSetVariableSetIds,
            TagTesterFactory tagTesterFactory)
            where TResource : DeploymentPreviewBaseResource, new()
        {
            // Wraps the optional tenant in an array, so a null tenant becomes an empty array
            // instead of a null entry passed to target matching.
            var tenants = new[] { tenant }.WhereNotNull().ToArray();

            // Targets are filtered here by disabled flag and environment membership, then reused
            // for every action, so the store is queried only once per preview.
            var machinesInEnvironment = deploymentTargetDocumentStore
                .ApplyChecksToResultsOnly()
                .Query()
                .Where(t => !t.IsDisabled && t.EnvironmentIds.Contains(environment.Id.ToDeploymentEnvironmentId()))
                .ToList();

            // Steps are flattened into their actions. An action is kept when it is enabled or
            // includeDisabledSteps is true, and appliesToScenario also returns true. Its target
            // roles are computed once and feed both machine matching and the Roles list.
            var result = new TResource()
            {
                StepsToExecute = (from step in releaseProcess.Steps
                    from action in step.Actions
                    where includeDisabledSteps || !action.IsDisabled
                    where appliesToScenario(action)

                    let targetRoles = releaseProcess.GetTargetRoles(action.Id, tagTesterFactory)
                    select new { step, action, targetRoles }

                    into a
                    let machines = machinesInEnvironment
                        .Where(m => m.AppliesToScenario(a.targetRoles, tenants, tagTesterFactory))
                        .ToArray()

                    select new DeploymentTemplateStep()
                        {
                            // Names, machine previews and unavailable machines are each sorted by
                            // name. HasNoApplicableMachines is true only when the action has roles
                            // but no target matched, so an action with no roles reports false even
                            // with zero machines.
                            ActionId = a.action.Id,
                            ActionName = a.action.Name,
                            ActionNumber = releaseProcess.GetActionNumber(a.action),
                            IsDisabled = a.action.IsDisabled,
                            MachineNames = machines.Select(t => t.Name).OrderBy(t => t).ToArray(),
                            Machines = machines
                                .Select(t => new MachineDeploymentPreview
                                {
                                    Id = t.Id,
                                    Name = t.Name,
                                    HasLatestCalamari = t.HasLatestCalamari,
                                    HealthStatus = t.Health?.Status
                                })
                                .OrderBy(t => t.Name)
                                .ToArray(),
                            UnavailableMachines = machines
                                .Where(m => IsUnavailable(m))
                                .Select(t => new ReferenceDataItem(t.Id, t.Name))
                                .OrderBy(t => t.Name)
                                .ToArray(),
                            Roles = a.targetRoles.ToArray(),
                            HasNoApplicableMachines = a.targetRoles.Any() && !machines.Any(),
                            CanBeSkipped = a.action.CanBeSkipped()
                        })
                    .ToList()
            };

            // Fetch the list of applicable variables
            var libraryVariableSetVariables = new VariableCollection();
            // Each library variable set id is fetched with full permissions, and its variables are
            // appended into one combined collection.
            foreach (var library in libraryVariableSetVariableSetIds)
            {
                var variableset = variableSetDocumentStore
                    .AsUserWithAllPermissions()
                    .Get(new VariableSetDatabaseId(library));

                libraryVariableSetVariables.AddRange(variableset.Variables);
            }

            // Each prompted declaration becomes a form element whose label falls back to the
            // variable name when the prompt label is blank. Default values are keyed by the same
            // declaration Id, and ToDictionary throws if two declarations share an Id.
            var promptedVariables = PromptedValue.GetPromptedDeclarations(releaseProcess, environment, projectVariables, libraryVariableSetVariables.AsReadOnly(), tagTesterFactory);
            result.Form = new Form(
                promptedVariables.Select(v =>
                {
                    return new FormElement(v.Id,
                        new VariableValue(v.Name,
                            string.IsNullOrWhiteSpace(v.Prompt.Label) ? v.Name : v.Prompt.Label,
                            v.Prompt.Description,
                            v.Prompt.Required,
                            GetPromptedVariableDisplaySettings(v)
                        ),
                        required: v.Prompt.Required);
                }),
                promptedVariables.ToDictionary(p => p.Id, declaration => GetPromptedVariableDefaultValue(declaration)));

            result.UseGuidedFailureModeByDefault = environment.UseGuidedFailure;

            return result;
        }

        /// <summary>
        /// A target with no health record is unavailable even if it is in process. With a health
        /// record, IsInProcess makes it available, and otherwise only an Unavailable status counts.
        /// </summary>
        static bool IsUnavailable(
            DeploymentTarget deploymentTarget)
        {
            if (deploymentTarget.Health == null)
            {
                return true;
            }

            if (deploymentTarget.IsInProcess)
            {
                return false;
            }

            if (deploymentTarget.Health.Status == MachineStatus.Unavailable)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sensitive variables get a null default, so their value is not placed in the form. For
        /// checkbox controls a blank or whitespace value becomes "False", e.g. "" gives "False"
        /// while "True" passes through. Other controls return the value unchanged, even when blank.
        /// </summary>
        static string GetPromptedVariableDefaultValue(VariableDeclaration promptedVariable)
        {
            if (promptedVariable.IsSensitive)
            {
                return null;
            }

            var displaySettings = promptedVariable.Prompt.DisplaySettings;
            if (displaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey) && displaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == ControlType.Checkbox.Value)
            {
                if (string.IsNullOrWhiteSpace(promptedVariable.Value))
                {
                    return "False";
                }
                return promptedVariable.Value;
            }

            return promptedVariable.Value;
        }

        /// <summary>
        /// Non-sensitive variables reuse the prompt's own display settings. Sensitive ones always
        /// get new settings for the Sensitive control type, whatever the prompt declared.
        /// </summary>
        static IDictionary<string, string> GetPromptedVariableDisplaySettings(VariableDeclaration promptedVariable)
        {
            if (!promptedVariable.IsSensitive)
                return promptedVariable.Prompt.DisplaySettings;

            var displaySettings = ControlTypeDisplayExtensionMethods.CreateDisplaySettings(ControlType.Sensitive);
            return displaySettings;
        }
    }
}
