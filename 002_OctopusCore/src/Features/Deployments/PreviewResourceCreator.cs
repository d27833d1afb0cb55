/*
 * Builds a deployment preview for one release process in one environment: the step actions that
 * would run, the targets each would run on, which of those targets are unavailable, and a form for
 * the prompted variables. The main method first settles a scoping environment. An ephemeral
 * environment is replaced by its parent for the enabled-target query, prompted-variable scoping
 * and the guided-failure default. Step actions then pass through a chain of tuple-building
 * projections into preview steps. Library variable sets are loaded as overrides before the
 * prompted declarations are collected. The static helpers decide availability, default values and
 * display settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Variables;
using MachineStatus = Octopus.Core.Model.Machines.MachineStatus;

namespace Octopus.Core.Features.Deployments
{
    public class PreviewResourceCreator
    {

         /// <summary>
         /// The generic parameter lets callers receive their own preview subclass, and the new()
         /// constraint allows it to be created here. The tenant may be null.
         /// </summary>
         public static async Task<TResource> CreatePreviewResource<TResource>(
             IProcess releaseProcess,
             bool includeDisabledSteps,
             DeploymentEnvironmentBase environment,
             ReadOnlyVariableCollection projectVariables,
             Tenant tenant,
             IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
             IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
             IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore,
             Func<DeploymentAction, VariableCollection, bool> appliesToScenario,
             IEnumerable<string> libraryVariableSetVariableSetIds,
             TagTesterFactory tagTesterFactory,
             CancellationToken cancellationToken)
            where TResource : DeploymentPreviewBaseResource, new()
        {
            // An ephemeral environment is looked up by ParentEnvironmentId and its parent is used
            // for scoping; any other environment scopes itself.
            var scopingEnvironment = environment is EphemeralDeploymentEnvironment ephemeralEnvironment
                ? await parentEnvironmentDocumentStore.GetAsync(ephemeralEnvironment.ParentEnvironmentId, cancellationToken)
                : environment;

            // Only enabled targets in the scoping environment are kept. The result is a List
            // because disabled targets may be appended below.
            var machinesInEnvironment = deploymentTargetDocumentStore.ApplyChecksToResultsOnly().Query()
                .Where(t => !t.IsDisabled && t.EnvironmentIds.Contains(scopingEnvironment.Id.ToDeploymentEnvironmentId()))
                .ToList();

            if (environment is EphemeralDeploymentEnvironment)
            {
                // This is for when a NT polling tentacle is disabled in an ephemeral environment. Show all the steps that could have run on the disabled machine, but not running on other enabled machines.
                var disabledMachinesInEnvironment = deploymentTargetDocumentStore.ApplyChecksToResultsOnly().Query()
                    .Where(t => t.IsDisabled && t.EnvironmentIds.Contains(environment.Id.ToDeploymentEnvironmentId()))
                    .ToList();
                // Disabled targets come from the ephemeral environment's own Id, not the parent's,
                // and are appended only if no target with the same Id is already listed. For
                // example, with {A, B} already listed and disabled {B, C}, only C is added.
                machinesInEnvironment.AddRange(disabledMachinesInEnvironment.Where(x => machinesInEnvironment.All(t => t.Id != x.Id)));
            }

            // A null tenant yields an empty array, so targets are matched with no tenant.
            var tenants = new[] { tenant }.WhereNotNull().ToArray();

            // Collected once and reused both by the scenario filter and by target-role resolution
            // for every action.
            var stepVariables = VariableCollectionUtilities.CollectStepVariables(releaseProcess);
            
            bool MachineIsInTargetRoles(
                ReferenceCollection targetRoles,
                DeploymentTarget m) =>
                m.AppliesToScenario(targetRoles, tenants, tagTesterFactory);
            
            // The parameter is the nested tuple built by the Select chain below, since each Select
            // wraps the previous tuple. That is why fields are reached through paths like
            // a.withMachines.withRoles.stepAction. HasNoApplicableMachines is true only when the
            // action has roles but no target matched; an action with no roles is never flagged.
            // Machine names are sorted by name.
            DeploymentTemplateStep Project((
                    (
                    (
                    (DeploymentStep step, DeploymentAction action) stepAction,
                    ReferenceCollection targetRoles) withRoles,
                    DeploymentTarget[] machines) withMachines,
                    DeploymentTarget[] unavailableMachines) a)
                => new()
                {
                    ActionId = a.withMachines.withRoles.stepAction.action.Id,
                    ActionName = a.withMachines.withRoles.stepAction.action.Name,
                    ActionNumber = releaseProcess.GetResolvedActionNumber(a.withMachines.withRoles.stepAction.action),
                    IsDisabled = a.withMachines.withRoles.stepAction.action.IsDisabled,
                    MachineNames = a.withMachines.machines.Select(t => t.Name).OrderBy(t => t).ToArray(),
                    Machines = a.withMachines.machines.Select(t => new MachineDeploymentPreview
                        {
                            Id = t.Id,
                            Name = t.Name,
                            HasLatestCalamari = t.HasLatestCalamari,
                            HealthStatus = t.Health?.Status
                        })
                        .OrderBy(t => t.Name)
                        .ToArray(),
                    UnavailableMachines = a.unavailableMachines.Select(t => new ReferenceDataItem(t.Id, t.Name)
                    ).OrderBy(t => t.Name).ToArray(),
                    Roles = a.withMachines.withRoles.targetRoles.ToArray(),
                    HasNoApplicableMachines = a.withMachines.withRoles.targetRoles.Any() && a.withMachines.machines.None(),
                    CanBeSkipped = a.withMachines.withRoles.stepAction.action.CanBeSkipped()
                };

            // Steps are flattened to (step, action) pairs. Disabled actions are dropped unless
            // includeDisabledSteps is set, and so are actions the scenario check rejects. Roles
            // are then resolved, matching targets found, and unavailable ones picked out.
            // Unavailable targets are a subset of the matched ones and still appear in Machines.
            var steps = releaseProcess.GetResolvedSteps()
                .SelectMany(step => step.Actions, (step, action) => (step, action))
                .Where(a => includeDisabledSteps || !a.action.IsDisabled)
                .Where(a => appliesToScenario(a.action, stepVariables))
                .Select(a => (a, targetRoles: releaseProcess.GetTargetRoles(a.action.Id, new ReadOnlyVariableCollection(stepVariables), tagTesterFactory)))
                .Select(a => (a, machines: machinesInEnvironment.Where(m => MachineIsInTargetRoles(a.targetRoles, m)).ToArray()))
                .Select(a => (a, unavailableMachines: a.machines.Where(IsUnavailable).ToArray()))
                .Select(Project)
                .ToArray()!;

            // The preview holds the projected steps; the form and the guided-failure flag are
            // filled in below.
            var resource = new TResource
            {
                StepsToExecute = steps.ToList(),
            };
            
            // Load the variable encoded in a release and override
            var overrides = new VariableCollection();
            // Each library variable set is fetched with all permissions and its variables are
            // appended to one override collection. An empty id list leaves the overrides empty.
            foreach (var libraryVariableSetId in libraryVariableSetVariableSetIds)
            {
                var libraryVariableSet = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(new VariableSetDatabaseId(libraryVariableSetId), cancellationToken);
                overrides.AddRange(libraryVariableSet.Variables);
            }

            // Declarations are scoped to the scoping environment, so an ephemeral environment
            // prompts as its parent would.
            var promptedVariableDecalarations = PromptedValue.GetPromptedDeclarations(
                    releaseProcess,
                    scopingEnvironment,
                    projectVariables,
                    overrides.AsReadOnly(),
                    tagTesterFactory);

            // Each element's label falls back to the variable name when the prompt label is blank.
            // The default-value dictionary is keyed by declaration Id, so ToDictionary would throw
            // if two declarations shared an Id.
            resource.Form = new Form(
                promptedVariableDecalarations
                    .Select(v => new FormElement(
                        v.Id,
                        new VariableValue(
                            v.Name, 
                            string.IsNullOrWhiteSpace(v.Prompt.Label) ? v.Name : v.Prompt.Label, 
                            v.Prompt.Description, 
                            v.Prompt.Required, 
                            GetPromptedVariableDisplaySettings(v)),
                        v.Prompt.Required))
                    .ToArray(),
                promptedVariableDecalarations.ToDictionary(p => p.Id, declaration => GetPromptedVariableDefaultValue(declaration)));

            // Taken from the scoping environment, so an ephemeral environment inherits its
            // parent's setting.
            resource.UseGuidedFailureModeByDefault = scopingEnvironment.UseGuidedFailure;

            return resource;
        }

        /// <summary>
        /// The order of checks matters. A target with no health record counts as unavailable even
        /// if it runs in process. Otherwise an in-process target is never unavailable, whatever its
        /// status. Any other target is unavailable only when its status is Unavailable.
        /// </summary>
        static bool IsUnavailable(DeploymentTarget deploymentTarget)
        {
            if (deploymentTarget.Health is null)
                return true;
            if (deploymentTarget.IsInProcess) // In process tentacle can never be "unavailable"
                return false;
            if (deploymentTarget.Health.Status == MachineStatus.Unavailable)
                return true;
            return false;
        }

        static string GetPromptedVariableDefaultValue(VariableDeclaration promptedVariable)
        {
            // A sensitive variable's value is never placed in the form as a default.
            if (promptedVariable.IsSensitive)
            {
                return null;
            }

            var displaySettings = promptedVariable.Prompt.DisplaySettings;
            // ContainsKey is checked before the indexer so that prompts without a control-type
            // setting don't throw a missing-key error.
            if (displaySettings.ContainsKey(Octopus.Core.Model.Projects.ControlTypeDisplayExtensionMethods.DisplaySettingsKey) &&
                displaySettings[Octopus.Core.Model.Projects.ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == ControlType.Checkbox.Value)
            {
                // Some scenarios where we want exact "True"/"False" values in the default value field of the resource.
                if (string.IsNullOrWhiteSpace(promptedVariable.Value))
                {
                    // A blank checkbox default becomes "False", while a non-blank value such as
                    // "True" is returned unchanged.
                    return "False";
                }
                return promptedVariable.Value;
            }

            // Non-checkbox prompts return their value as-is, which may be blank.
            return promptedVariable.Value;
        }

        /// <summary>
        /// Sensitive variables get fresh display settings for the sensitive control type in place
        /// of whatever the prompt declared. Other variables pass their prompt's settings dictionary
        /// through directly.
        /// </summary>
        static IDictionary<string, string> GetPromptedVariableDisplaySettings(VariableDeclaration promptedVariable)
        {
            if (!promptedVariable.IsSensitive)
            {
                return promptedVariable.Prompt.DisplaySettings;
            }

            return Octopus.Core.Model.Projects.ControlTypeDisplayExtensionMethods.CreateDisplaySettings(ControlType.Sensitive);
        }
    }
}
