/*
 * Holds a machine ID with the hash and size of a downloaded package.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class PackageDownloadVerification
    {
        public string MachineId { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
    }
}
