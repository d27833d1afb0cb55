/*
 * Supplies the event-based release strategy behind IReleasePackageLocksStrategyFactory.
 */
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

public class EventBasedReleasePackageLocksStrategyFactory : IReleasePackageLocksStrategyFactory
{
    public IReleasePackageLocksStrategy Create()
    {
        // A new instance per call costs little, because the strategy has no fields and so shares
        // no state between callers.
        return new EventBasedReleasePackageLocksStrategy();
    }
}
