/*
 * Immutable bundle of everything needed to run one Calamari command: flavour, command name,
 * required deployment tools, platform constraint, arguments, script files, extra variables,
 * container details and script-isolation settings. The constructor stores each argument as given,
 * and the private setters leave no other public way to change them afterwards. The class is
 * partial and marked with [GenerateIDeepCloneable] and [GenerateIEquatable], so other parts of the
 * class can be produced from these attributes.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class CalamariExecutionParameters
    {
        /// <summary>
        /// Only the constructor assigns these properties; none of the shown code checks the values
        /// for null, emptiness or consistency.
        /// </summary>
        public CalamariFlavour CalamariFlavour { get; private set; }
        public string CalamariCommand { get; private set; }
        public IReadOnlyList<DeploymentToolId> DeploymentToolIds { get; private set; }
        public CalamariPlatformConstraint CalamariPlatformConstraint { get; private set; }
        public IReadOnlyList<ArgumentV2> CalamariArguments { get; private set; }
        public IReadOnlyList<ScriptFileWithContent> Files { get; private set; }
        public VariableCollection ExtraVariables { get; private set; }
        public TimeSpan? IsolationMutexTimeout { get; private set; }
        public string IsolationMutexName { get; private set; }
        public ActionContainerDetails ActionContainerDetails { get; private set; }
        public ScriptIsolationLevel ScriptIsolationLevel { get; private set; }

        /// <summary>
        /// isolationMutexTimeout is the only optional parameter; leaving it out stores null in
        /// IsolationMutexTimeout, while isolationMutexName is still required by position.
        /// </summary>
        public CalamariExecutionParameters(
            CalamariFlavour calamariFlavour,
            string calamariCommand,
            IReadOnlyList<DeploymentToolId> deploymentToolIds,
            CalamariPlatformConstraint calamariPlatformConstraint,
            IReadOnlyList<ArgumentV2> calamariArguments,
            IReadOnlyList<ScriptFileWithContent> files,
            VariableCollection extraVariables,
            string isolationMutexName,
            ActionContainerDetails actionContainerDetails,
            ScriptIsolationLevel scriptIsolationLevel,
            TimeSpan? isolationMutexTimeout = null)
        {
            CalamariFlavour = calamariFlavour;
            CalamariCommand = calamariCommand;
            DeploymentToolIds = deploymentToolIds;
            CalamariPlatformConstraint = calamariPlatformConstraint;
            CalamariArguments = calamariArguments;
            Files = files;
            ExtraVariables = extraVariables;
            IsolationMutexTimeout = isolationMutexTimeout;
            IsolationMutexName = isolationMutexName;
            ActionContainerDetails = actionContainerDetails;
            ScriptIsolationLevel = scriptIsolationLevel;
        }
    }
}
