/*
 * Acquires one identified package, given a shared AcquiredPackageMap plus task and log contexts.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public interface IAcquisitionTask
    {
        void Acquire(AcquiredPackageMap acquiredPackageMap, ITaskContext taskContext, LogContext logContext);
        PackageIdentifier PackageIdentifier { get; }
    }
}
