/*
 * Handles the singleton CertificateConfiguration through the configuration base action: it only
 * acts when certificate data is present, and a reset replaces the stored certificate with a
 * freshly generated one.
 */
using Octopus.Core.Certificates;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

/// <summary>
/// Special handling for <see cref="CertificateConfiguration"/> because it is a singleton <see cref="Configuration"/> model
/// </summary>
public class CertificateConfigurationMasterKeyAction : AbstractConfigurationMasterKeyAction<CertificateConfiguration>
{
    readonly ICertificateGenerator certificateGenerator;

    public CertificateConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ICertificateGenerator certificateGenerator,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
        this.certificateGenerator = certificateGenerator;
    }

    /// <summary>
    /// Supplies CertificateConfiguration.GlobalId as the singleton id for the base action.
    /// </summary>
    protected override string SingletonId => CertificateConfiguration.GlobalId;

    protected override bool ShouldHandle(CertificateConfiguration config)
    {
        // A null CertificateData, a null Value, or an empty or whitespace value all make the
        // configuration skipped.
        return !string.IsNullOrWhiteSpace(config.CertificateData?.Value);
    }

    protected override void DoReset(CertificateConfiguration config)
    {
        // Reset discards the old certificate rather than re-encrypting it, generating a new one
        // with this subject.
        var certificate = certificateGenerator.GenerateNew("cn=Octopus Portal");
        config.ChangeX509Certificate(certificate);
    }
}
