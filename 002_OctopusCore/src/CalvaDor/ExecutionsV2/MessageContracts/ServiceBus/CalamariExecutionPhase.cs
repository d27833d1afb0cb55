namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Which part of a Calamari command a script runs: the prechecks, installing the tool, checking
/// the packages, or running the tool itself.
/// </summary>
public enum CalamariExecutionPhase
{
    Precheck,
    ToolInstallation,
    PackageCheckFragment,
    ToolExecution
}
