using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// One built deployment tool invocation: the flavour and command to run, its arguments, files,
/// tools and extra variables, the platforms it may run on, its target manifest and its isolation.
/// The collections are copied when it is made, so changing a builder after Build leaves the command
/// as it was.
/// </summary>
public class CalamariCommand
{
    public CalamariCommand(
        CalamariFlavour calamariFlavour,
        string command,
        IEnumerable<Argument> calamariArguments,
        IEnumerable<IDeploymentTool> deploymentTools,
        CalamariPlatformConstraint calamariPlatformConstraint,
        IEnumerable<IScriptFileSpec> files,
        BuiltTargetManifest targetManifest,
        VariableCollection extraVariables,
        TimeSpan? isolationMutexTimeout,
        string isolationMutexName,
        bool shouldIgnoreActionContainerDetails)
    {
        CalamariFlavour = calamariFlavour;
        Command = command;
        CalamariArguments = calamariArguments.ToArray();
        DeploymentTools = deploymentTools.ToArray();
        CalamariPlatformConstraint = calamariPlatformConstraint;
        Files = files.ToArray();
        TargetManifest = targetManifest;
        ExtraVariables = new VariableCollection(extraVariables);
        IsolationMutexTimeout = isolationMutexTimeout;
        IsolationMutexName = isolationMutexName;
        ShouldIgnoreActionContainerDetails = shouldIgnoreActionContainerDetails;
    }

    public CalamariFlavour CalamariFlavour { get; }

    public string Command { get; }

    public IReadOnlyList<Argument> CalamariArguments { get; }

    public IReadOnlyList<IDeploymentTool> DeploymentTools { get; }

    public CalamariPlatformConstraint CalamariPlatformConstraint { get; }

    public IReadOnlyList<IScriptFileSpec> Files { get; }

    public BuiltTargetManifest TargetManifest { get; }

    public VariableCollection ExtraVariables { get; }

    public TimeSpan? IsolationMutexTimeout { get; }

    public string IsolationMutexName { get; }

    /// <summary>
    /// When set, the command runs outside any action container even if the step has one.
    /// </summary>
    public bool ShouldIgnoreActionContainerDetails { get; }
}
