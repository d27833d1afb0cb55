namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The machine a dependency must reach (a target or a worker) and the targets it is needed for.
/// </summary>
public record MachineRequiringPackageDto(ExecutionsMachineDto DestinationMachine, ExecutionsDeploymentTargetDto[] InContextOf);
