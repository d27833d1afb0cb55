using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Collects one deployment tool invocation: its arguments, data files, tools, extra variables,
/// isolation and platform constraint. Each With call returns the builder, so calls chain; Build
/// takes a snapshot of what was collected.
/// </summary>
public interface ICalamariCommandBuilder : IActionHandlerCommand
{
    ICalamariCommandBuilder WithStagedPackageArgument();

    ICalamariCommandBuilder WithArgument(string name);

    ICalamariCommandBuilder WithArgument(string name, string value);

    ICalamariCommandBuilder WithDataFile(string fileContents, string? fileName = null);

    ICalamariCommandBuilder WithDataFileNoBom(string fileContents, string? fileName = null);

    ICalamariCommandBuilder WithDataFile(byte[] fileContents, string? fileName = null);

    /// <summary>
    /// The stream is read when the command runs, so it cannot be replayed when a run is retried.
    /// </summary>
    ICalamariCommandBuilder WithDataStream_DangerousInResilientPipeline(Stream fileContents, string? fileName = null, Action<int>? progress = null);

    ICalamariCommandBuilder WithDataFileAsArgument(string argumentName, string fileContents, string? fileName = null);

    ICalamariCommandBuilder WithDataFileAsArgument(string argumentName, byte[] fileContents, string? fileName = null);

    ICalamariCommandBuilder WithTool(IDeploymentTool tool);

    ICalamariCommandBuilder WithVariable(string name, string value, bool isSensitive = false);

    ICalamariCommandBuilder WithVariable(string name, bool value, bool isSensitive = false);

    ICalamariCommandBuilder WithIsolation(ExecutionIsolation executionIsolation);

    ICalamariCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout);

    ICalamariCommandBuilder WithIsolationName(string name);

    ICalamariCommandBuilder WithPlatformConstraint(CalamariPlatformConstraint constraint);

    ICalamariCommandBuilder ForceIgnoreActionContainerDetails();

    string Describe();

    CalamariCommand Build();
}
