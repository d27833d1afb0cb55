namespace Octopus.Core.Resources
{
    /// <summary>
    /// Options for PEM-format exports from CertificateResource
    /// </summary>
    public enum CertificateExportPemOptions
    {
        /// <summary>
        /// Only include the primary certificate (the end-entity cert, not the full chain)
        /// </summary>
        PrimaryOnly,

        /// <summary>
        /// Include primary plus the full certificate chain, in order closest-to-primary, terminating at the root. Does not include any private key data.
        /// </summary>
        PrimaryAndChain,

        /// <summary>
        /// Only include the certificate chain.
        /// </summary>
        ChainOnly,
    }
}
