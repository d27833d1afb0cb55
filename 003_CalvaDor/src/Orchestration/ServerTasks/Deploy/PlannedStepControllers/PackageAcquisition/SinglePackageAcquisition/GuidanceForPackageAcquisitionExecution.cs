/*
 * A guidance execution fixed to package-acquisition props and a single-package execution. The
 * second constructor takes that execution directly, as OctoParallelForPackageAcquisitionExecution
 * does when it builds the chain.
 */
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    public class GuidanceForPackageAcquisitionExecution : GuidanceExecution<PackageAcquisitionSinglePackageTransientAndGuidanceProps, PackageAcquisitionSinglePackageExecution>
    {
        public GuidanceForPackageAcquisitionExecution(GuidanceExecutionId id) : base(id)
        {
        }

        public GuidanceForPackageAcquisitionExecution(GuidanceExecutionId id, PackageAcquisitionSinglePackageExecution execution) : base(id, execution) { }
    }
}
