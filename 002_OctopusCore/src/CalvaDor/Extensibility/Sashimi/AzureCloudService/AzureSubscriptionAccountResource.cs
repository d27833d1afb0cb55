using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;

namespace CalvaDor.Extensibility.Sashimi.AzureCloudService;

/// <summary>
/// API shape of an Azure subscription account's details; the management certificate starts as an
/// empty sensitive value rather than null.
/// </summary>
public class AzureSubscriptionAccountResource : AccountDetailsResource
{
    public override AccountType AccountType => AccountTypes.AzureSubscriptionAccountType;

    public SensitiveValue CertificateBytes { get; set; } = new();
}
