namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// When a step needs its packages relative to package acquisition.
/// </summary>
public enum ExecutionStepPackageRequirement
{
    LetOctopusDecide,
    BeforePackageAcquisition,
    AfterPackageAcquisition
}
