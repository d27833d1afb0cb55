using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Certificates;
using Octopus.Core.Model.Exceptions;
using Octopus.Shared.Security.Certificates;
using Octopus.Time;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;

namespace CalvaDor.Extensibility.Sashimi.AzureCloudService;

/// <summary>
/// What the account handlers do with an Azure subscription account's management certificate before
/// it is stored. Details of any other kind are left alone.
/// </summary>
public static class AzureSubscriptionCertificateHelpers
{
    const string MissingPrivateKeyMessage = "The X509 Certificate file lacks the private key. Please provide a file that includes the private key.";

    /// <summary>
    /// A provided certificate must include its private key, which Azure communications need.
    /// </summary>
    public static void AssertProvidedCertificateHasPrivateKey(AccountDetailsResource details)
    {
        if (details is not AzureSubscriptionAccountResource resource || string.IsNullOrWhiteSpace(resource.CertificateBytes?.NewValue))
            return;

        using var certificate = CertificateEncoder.FromBase64String(resource.CertificateBytes.NewValue);
        if (!certificate.HasPrivateKey)
            throw new DomainException(MissingPrivateKeyMessage);
    }

    /// <summary>
    /// When no certificate is set, a new self-signed one named after the account is generated.
    /// </summary>
    public static void PopulateCertificateIfNeeded(AccountDetailsResource details, string accountName)
    {
        if (details is not AzureSubscriptionAccountResource resource
            || resource.CertificateBytes is { } bytes && (bytes.HasValue || !string.IsNullOrWhiteSpace(bytes.NewValue)))
            return;

        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(accountName);
        using var certificate = new CertificateGenerator(DefaultClock.Instance).GenerateNew(subject.Build().Name);
        resource.CertificateBytes = new SensitiveValue { NewValue = CertificateEncoder.ToBase64String(certificate) };
    }
}
