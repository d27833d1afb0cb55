/*
 * Names the two hash algorithms a fingerprint can be formatted with.
 */
namespace CalvaDor.Orchestration.MachineDiscovery
{
    public enum FingerPrintFormat
    {
        SHA256,
        MD5
    }
}
