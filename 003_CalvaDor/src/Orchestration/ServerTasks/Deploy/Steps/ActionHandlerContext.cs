/*
 * Holds everything an action handler sees while it runs: the task log, the scoped variables,
 * custom properties, the target, the environment and the tenant. It also exposes four factories
 * for building commands. The constructor copies the simple values into read-only properties,
 * turning the target and environment into plain name, type and id values. The four factory
 * delegates are kept privately. Each builder method calls its factory on demand, so callers never
 * touch the delegates themselves. Nothing changes after construction, so one instance can be read
 * by a handler for as long as the action runs.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Calamari = CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps
{
    public class ActionHandlerContext : IActionHandlerContext
    {
        /// <summary>
        /// Injected delegates; the public builder methods below are the only code that invokes
        /// them.
        /// </summary>
        readonly RawShellCommandBuilderFactory rawShellCommandBuilderFactory;
        readonly CalamariCommandBuilderFactory calamariCommandBuilderFactory;
        readonly ScriptCommandBuilderFactory scriptCommandBuilderFactory;
        readonly CustomActionCommandFactory customActionCommandFactory;

        public ActionHandlerContext(
            ITaskLog taskLog,
            IActionAndTargetScopedVariables variablesSnapshot,
            ActionCustomProperties customProperties,
            ExecutionsDeploymentTarget deploymentTarget,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            bool noOpCommandSupportIsEnabled,
            RawShellCommandBuilderFactory rawShellCommandBuilderFactory,
            CalamariCommandBuilderFactory calamariCommandBuilderFactory,
            ScriptCommandBuilderFactory scriptCommandBuilderFactory,
            CustomActionCommandFactory customActionCommandFactory)
        {
            this.rawShellCommandBuilderFactory = rawShellCommandBuilderFactory;
            this.calamariCommandBuilderFactory = calamariCommandBuilderFactory;
            this.scriptCommandBuilderFactory = scriptCommandBuilderFactory;
            this.customActionCommandFactory = customActionCommandFactory;
            CustomProperties = customProperties;
            // A null deployment target leaves both the name and the target type null, which
            // happens when an action runs with no target.
            DeploymentTargetName = deploymentTarget?.Name;
            DeploymentTargetType = GetTargetType(deploymentTarget);
            TaskLog = taskLog;
            Variables = variablesSnapshot;
            // Only the raw id string is kept; a null environment id gives a null EnvironmentId
            // rather than throwing.
            EnvironmentId = environmentId?.Value;
            TenantId = tenantId;
            NoOpCommandSupportIsEnabled = noOpCommandSupportIsEnabled;
        }

        public ITaskLog TaskLog { get; }
        public DeploymentTargetType DeploymentTargetType { get; }
        public string DeploymentTargetName { get; }
        public IActionAndTargetScopedVariables Variables { get; }
        public ActionCustomProperties CustomProperties { get; }
        public string EnvironmentId { get; }
        public TenantId TenantId { get; }
        public bool NoOpCommandSupportIsEnabled { get; }

        /// <summary>
        /// Invokes the injected factory on every call; whether each call yields a separate builder
        /// depends on that delegate.
        /// </summary>
        public IRawShellCommandBuilder RawShellCommand()
        {
            return rawShellCommandBuilderFactory();
        }

        public IScriptCommandBuilder ScriptCommand()
        {
            return scriptCommandBuilderFactory();
        }

        /// <summary>
        /// Passes the flavour and command name straight through to the factory delegate.
        /// </summary>
        public ICalamariCommandBuilder CalamariCommand(Extensibility.Sashimi.Server.Contracts.Calamari.CalamariFlavour flavour, string calamariCommand)
        {
            return calamariCommandBuilderFactory(flavour, calamariCommand);
        }

        /// <summary>
        /// Wraps the caller's delegate into a command object through the injected factory.
        /// </summary>
        public ICustomActionCommand CustomActionCommand(RunCustomAction executeDelegate)
        {
            return customActionCommandFactory(executeDelegate);
        }

        static DeploymentTargetType GetTargetType(ExecutionsDeploymentTarget deploymentTarget)
        {
            // The null-conditional applies only to the target; when a target is present, its
            // Endpoint is read without a null check.
            return deploymentTarget?.Endpoint.DeploymentTargetType;
        }
    }
}
