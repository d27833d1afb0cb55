/*
 * Pairs a machine id with a package hash and size.
 */
namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class PackageDownloadVerification
    {
        public string MachineId{ get; set; }
        
        public string Hash { get; set; }
        
        public long Size { get; set; }
    }
}
