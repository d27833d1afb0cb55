namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation
{
    /// <summary>
    /// A deployment tool version a machine already holds, as its bootstrapper reported it: the
    /// version and the Octodiff signature of that copy, so that only a delta against it needs to be
    /// sent.
    /// </summary>
    public class PreviouslyAcquiredPackageVersion
    {
        public PreviouslyAcquiredPackageVersion(string version, byte[] octoSignature)
        {
            Version = version;
            OctoSignature = octoSignature;
        }

        public string Version { get; }
        public byte[] OctoSignature { get; }
    }
}
