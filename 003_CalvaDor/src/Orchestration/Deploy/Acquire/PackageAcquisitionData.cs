/*
 * Holds a list of acquired packages, each pairing step IDs with the package metadata acquired for
 * them.
 */
using System.Collections.Generic;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Deployment.Messages.Deploy.Acquire;
using Pipefish;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class PackageAcquisitionData
    {
        public List<AcquiredPackage> AcquiredPackages { get; set; }
    }
}
