/*
 * Master key action for the singleton gRPC certificate configuration. A configuration is selected
 * when its certificate data is non-blank. On reset, DoReset replaces the certificate with a newly
 * generated one instead of keeping the old data.
 */
using System.Linq.Expressions;
using Octopus.Core.Certificates;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class GrpcCertificateConfigurationMasterKeyAction : AbstractConfigurationMasterKeyAction<GrpcCertificateConfiguration>
{
    /// <summary>
    /// Used only in DoReset.
    /// </summary>
    readonly ICertificateGenerator certificateGenerator;

    public GrpcCertificateConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ICertificateGenerator certificateGenerator,
        ILogger logger) : base(transactionProvider, eventStore, logger)
    {
        this.certificateGenerator = certificateGenerator;
    }

    protected override string SingletonId => GrpcCertificateConfiguration.SingletonId;

    protected override bool ShouldHandle(GrpcCertificateConfiguration config)
    {
        return !string.IsNullOrWhiteSpace(config.CertificateData?.Value);
    }

    protected override void DoReset(GrpcCertificateConfiguration config)
    {
        // The new certificate is created with the subject "cn=Octopus gRPC".
        var certificate = certificateGenerator.GenerateNew("cn=Octopus gRPC");
        // The configuration object is changed in place with the new certificate.
        config.ChangeX509Certificate(certificate);
    }
}
