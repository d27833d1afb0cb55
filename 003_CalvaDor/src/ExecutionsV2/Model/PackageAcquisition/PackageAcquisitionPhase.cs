/*
 * Phases of package acquisition, with Unknown as the default and Complete last.
 */
namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public enum PackageAcquisitionPhase
{
    Unknown,

    Plan,
    LeaseWorkers,
    PackageRetention,

    Stage,
    Register,
    SetOutputVariables,
    Deregister,
    Complete

}
