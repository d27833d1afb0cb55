/*
 * Persisted state of one package upload: its stage, the package, the destination, the transferred
 * file's path there, and the logger reference.
 */
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Packages;
using Pipefish.Core;

namespace CalvaDor.Orchestration.PackageUpload
{
    public class PackageUploadData
    {
        public PackageUploadStatus Status { get; set; }
        public StoredPackage Package { get; set; }
        public string Destination { get; set; }
        public string DestinationFilePath { get; set; }
        public LoggerReference Logger { get; set; }
    }
}
