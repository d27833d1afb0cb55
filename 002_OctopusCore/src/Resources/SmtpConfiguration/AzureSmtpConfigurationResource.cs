using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources.SmtpConfiguration
{
    /// <summary>
    /// This is the Azure OAuth shape for SmtpConfigurationResource.Details. The audience, client id
    /// and tenant id are needed to change the credentials; the scopes may be null.
    /// </summary>
    public class AzureSmtpConfigurationResource : SmtpCredentialDetailsResource
    {
        [Optional]
        public string? AzureAudience { get; set; }

        [Optional]
        public string? AzureScopes { get; set; }

        [Optional]
        public string? AzureClientId { get; set; }

        [Optional]
        public string? AzureTenantId { get; set; }
    }
}
