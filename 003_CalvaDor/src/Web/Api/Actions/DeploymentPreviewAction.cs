/*
 * Builds a JSON preview of what deploying a release to one environment would do, optionally for
 * one tenant. The handler checks release-view permission twice: first across wildcard scopes, then
 * against the release's project, the environment and the tenant. It then loads the release's
 * process and variable snapshots. Each action is filtered and matched to enabled targets in the
 * environment, and becomes a step record. Prompted variables become a form whose defaults and
 * display settings come from the static helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.ModelBinding;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Forms;
using Octopus.Core.Resources.Permissions;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Templates;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentPreviewAction : CustomActionWithIdResponder<DeploymentPreviewAction>
    {
        /// <summary>
        /// The environment parameter is required and the tenant parameter is optional; the action's
        /// own ID is the release ID.
        /// </summary>
        static readonly ParameterProperty<string> environmentIdParameter = RegisterParameter<string>("environment", "ID of the environment", true);
        static readonly ParameterProperty<string> tenantIdParameter = RegisterParameter<string>("tenant", "ID of the tenant", false);
        static readonly OctopusJsonRegistration<DeploymentPreviewResource> deploymentPreviewResponse = RegisterReturnedResponse<DeploymentPreviewResource>(HttpStatusCode.OK);
        readonly IOctopusRelationalStore store;
        readonly IOctopusRelationalTransaction transaction;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public DeploymentPreviewAction(IOctopusRelationalStore store, IOctopusRelationalTransaction transaction, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.transaction = transaction;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        protected override Octopus.Core.Resources.Permission ActionLevelPermission => Octopus.Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // This wildcard check runs before anything is loaded; the narrower check against the
            // real project, environment and tenant can only run once the release is known.
            singlePartitionPrincipal.VerifyAuthorizedFor(
                Octopus.Core.Resources.Permission.ReleaseView,
                "environments-*",
                "projectgroups-*",
                "projects-*",
                "tenants-*");

            var environmentId = environmentIdParameter.GetValue(this);
            // A blank or whitespace environment ID returns a bad request instead of failing later
            // at the load.
            if (string.IsNullOrWhiteSpace(environmentId))
            {
                return environmentIdParameter.BadRequestRegistration().Response();
            }
            var tenantId = tenantIdParameter.GetValue(this);
            Tenant tenant = null;
            // An empty tenant ID leaves tenant null, so the tag tester and the later permission
            // check both work in untenanted mode.
            if (!string.IsNullOrEmpty(tenantId))
            {
                tenant = transaction.LoadRequired<Tenant>(tenantId);
            }

            var tagTester = new TenantTagTester(tenant);
            var includeDisabledSteps = (bool)ConvertArg<bool>(Request.Query.includeDisabledSteps);

            var environment = transaction.LoadRequired<DeploymentEnvironment>(environmentId);
            // This reads from the shared table cache and keeps only enabled targets listed in this
            // environment. It is built once and reused for every action below.
            var machinesInEnvironment = store.FullTableCache.ForReadingOnly.Get<DeploymentTarget>(transaction)
                .Where(t => !t.IsDisabled && t.EnvironmentIds.Contains(environmentId))
                .ToList();
            
            var release = transaction.LoadRequired<Core.Model.Projects.Release>(id);
            // The process and variable set snapshots are loaded through the transaction returned
            // by AsUserWithAllPermissions. The release and library variable sets go through the
            // caller's transaction.
            var transactionAsAdmin = transaction.AsUserWithAllPermissions();
            var releaseProcess = transactionAsAdmin.LoadRequired<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);
            var variableSet = transactionAsAdmin.LoadRequired<VariableSet>(release.ProjectVariableSetSnapshotId);

            // With no tenant, the wildcard tenant scope is passed in place of a tenant ID.
            singlePartitionPrincipal.VerifyAuthorizedFor(Octopus.Core.Resources.Permission.ReleaseView,
                release.ProjectId, environment.Id, tenant == null ? "tenants-*" : tenant.Id);

            // Each Select wraps the previous anonymous object, so the action ends up at
            // a.a.a.a.action and the machines at a.a.machines. For example, an action targeting
            // roles ["web"] with no matching target gets HasNoApplicableMachines true. An action
            // with no target roles always gets false.
            var preview = new DeploymentPreviewResource
            {
                StepsToExecute = releaseProcess
                    .Steps
                    .SelectMany(step => step.Actions, (step, action) => new {step, action})
                    .Where(a => includeDisabledSteps || !a.action.IsDisabled)
                    .Where(a => 
                        a.action.AppliesToScenario(environment.Id, release.ChannelId, tagTester))
                    .Select(a => new {a, targetRoles = releaseProcess.GetTargetRoles(a.action.Id)})
                    .Select(a => new {a, machines = machinesInEnvironment
                        .Where(m => m.AppliesToScenario(a.targetRoles, tagTester))
                        .ToArray()})
                    .Select(a => new {a, unavailableMachines = a.machines
                        .Where(IsUnavailable)
                        .ToArray()})
                    .Select(a => new DeploymentTemplateStep
                    {
                        ActionId = a.a.a.a.action.Id,
                        ActionName = a.a.a.a.action.Name,
                        ActionNumber = releaseProcess.GetActionNumber(a.a.a.a.action),
                        IsDisabled = a.a.a.a.action.IsDisabled,
                        MachineNames = a.a.machines.Select(t => t.Name).OrderBy(t => t).ToArray(),
                        Machines = a.a.machines.Select(t => new MachineDeploymentPreview
                        {
                            Id = t.Id,
                            Name = t.Name,
                            HasLatestCalamari = t.HasLatestCalamari
                        }).OrderBy(t => t.Name).ToArray(),
                        UnavailableMachines = a.unavailableMachines.Select(t => new ReferenceDataItem(t.Id, t.Name)).OrderBy(t => t.Name).ToArray(),
                        Roles = a.a.a.targetRoles.ToArray(),
                        HasNoApplicableMachines = a.a.a.targetRoles.Count > 0 && a.a.machines.Length == 0,
                        CanBeSkipped = a.a.a.a.action.CanBeSkipped()
                    })
                    .ToList()
            };

            // Every library variable set snapshot on the release is merged into one collection and
            // passed alongside the project's variable set.
            var variables = new VariableCollection();
            foreach (var snapshot in release.LibraryVariableSetSnapshots)
            {
                var libraryVariableSet = transaction.LoadRequired<VariableSet>(snapshot.VariableSetSnapshotId);
                variables.AddRange(libraryVariableSet.Variables);
            }

            var promptedVariables = PromptedValue.GetPromptedDeclarations(environment, variableSet, variables);
            // A blank prompt label falls back to the variable name. The Required flag is given to
            // both the value and the form element. Defaults are keyed by declaration Id, and
            // ToDictionary throws if two declarations share an Id.
            preview.Form = new Form(promptedVariables.Select(v => new FormElement(v.Id, new VariableValue(v.Name, string.IsNullOrWhiteSpace(v.Prompt.Label) ? v.Name : v.Prompt.Label, v.Prompt.Description, v.Prompt.Required, GetPromptedVariableDisplaySettings(v)), v.Prompt.Required)),
                promptedVariables.ToDictionary(p => p.Id, GetPromptedVariableDefaultValue));
            preview.UseGuidedFailureModeByDefault = environment.UseGuidedFailure;
            return deploymentPreviewResponse.ReturnOctopusJson(this, preview);
        }

        /// <summary>
        /// A target counts as unavailable only when its health status is Unavailable and
        /// IsInProcess is false. A null Health is not unavailable.
        /// </summary>
        bool IsUnavailable(DeploymentTarget deploymentTarget)
        {
            return deploymentTarget.Health?.Status == MachineStatus.Unavailable && !deploymentTarget.IsInProcess;
        }

        static string GetPromptedVariableDefaultValue(VariableDeclaration promptedVariable)
        {
            // Sensitive variables never send a default value to the form.
            if (promptedVariable.IsSensitive)
                return null;

            var settings = promptedVariable.Prompt.DisplaySettings;
            // For a checkbox prompt, an empty or whitespace value becomes "False". So an unset
            // checkbox variable defaults to "False" instead of "".
            if (settings.ContainsKey(ControlType.ControlTypeKey) && settings[ControlType.ControlTypeKey] == "Checkbox")
            {
                //Checkbox value is a non empty string (true + false are valid values)
                if (string.IsNullOrWhiteSpace(promptedVariable.Value))
                    return "False";
            }

            return promptedVariable.Value;
        }

        static IDictionary<string, string> GetPromptedVariableDisplaySettings(VariableDeclaration promptedVariable)
        {
            // Sensitive variables always get the sensitive control type, whatever display settings
            // their prompt declares.
            return promptedVariable.IsSensitive ? ControlType.AsDisplaySettings(ControlType.Sensitive) : promptedVariable.Prompt.DisplaySettings;
        }
    }
}
