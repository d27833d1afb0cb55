namespace Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard.Views
{
    /// <summary>
    /// A certificate in the local machine's certificate stores, picked for an HTTPS binding.
    /// </summary>
    public class CertificateReference
    {
        public CertificateReference(string thumbprint, string storeName, string displayName)
        {
            Thumbprint = thumbprint;
            StoreName = storeName;
            DisplayName = displayName;
        }

        public string Thumbprint { get; }
        public string StoreName { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }
}
