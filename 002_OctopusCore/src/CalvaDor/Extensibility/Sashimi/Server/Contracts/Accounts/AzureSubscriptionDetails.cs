using Octopus.Data.Model;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// An Azure subscription account that signs in with a management certificate: the subscription it
/// reaches, and the certificate (its thumbprint and its bytes, base64 encoded, kept secret).
/// </summary>
public class AzureSubscriptionDetails : AccountDetails
{
    public override AccountType AccountType => AccountTypes.AzureSubscriptionAccountType;

    public string? SubscriptionNumber { get; set; }

    public string CertificateThumbprint { get; set; } = string.Empty;

    public SensitiveString CertificateBytes { get; set; } = null!;

    public override IEnumerable<Variable> ContributeVariables()
    {
        yield return new Variable(SpecialVariables.Action.Azure.SubscriptionId, SubscriptionNumber);
        yield return new Variable("Octopus.Action.Azure.CertificateThumbprint", CertificateThumbprint);
        yield return new Variable("Octopus.Action.Azure.CertificateBytes", CertificateBytes);
    }

    /// <summary>
    /// The certificate is the secret; there is no user name.
    /// </summary>
    public override Credentials GetCredential() => new(CertificateBytes.Value);
}
