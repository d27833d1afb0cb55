/*
 * Makes sure the server has both its main certificate and its gRPC certificate stored. Each is
 * loaded by its fixed id. An existing one is checked by decoding its stored data and comparing
 * thumbprints, and a missing one is generated with its own subject name and inserted. Both steps
 * share one read-committed transaction that commits only if both succeed. Cryptographic failures,
 * thrown directly or wrapped one level deep, become a master-key mismatch exception whose message
 * points at the wrong master key.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Shared.Security.Certificates;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class OctopusCertificateInitializer : IInitializeRelationalStore
{
    private readonly ICertificateGenerator certificateGenerator;
    private readonly ILogger logger;

    public OctopusCertificateInitializer(ICertificateGenerator certificateGenerator, ILogger logger)
    {
        this.certificateGenerator = certificateGenerator;
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(OctopusCertificateInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        try
        {
            // A failure here stops the gRPC step as well, and either insert is saved only by the
            // single commit that follows both steps.
            await EnsureCalvaDorCertificate(certificateGenerator, transaction, logger, cancellationToken);
            await EnsureGrpcCertificate(certificateGenerator, transaction, logger, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (CryptographicException exception)
        {
            // A CryptographicException raised while loading or decoding is rewrapped, keeping the
            // original as the inner exception.
            throw new MasterKeyMismatchException("Failed to decrypt the CalvaDor certificate. This usually indicates the wrong master key is being used to read encrypted data.", exception);
        }
        catch (Exception exception) when (exception.InnerException is CryptographicException)
        {
            // The filter matches only when the immediate inner exception is cryptographic. One
            // nested two levels deep, or the thumbprint mismatch raised by
            // ThrowIfInvalidCertificate, propagates unchanged.
            throw new MasterKeyMismatchException("Failed to decrypt the CalvaDor certificate. This usually indicates the wrong master key is being used to read encrypted data.", exception);
        }
    }

    /// <summary>
    /// Never commits and only validates an existing record, leaving the commit to whichever caller
    /// owns the transaction.
    /// </summary>
    public static async Task EnsureCalvaDorCertificate(ICertificateGenerator certificateGenerator, IRawRelationalTransaction transaction, ILogger logger, CancellationToken cancellationToken)
    {
        var certificate = await transaction.LoadAsync<CertificateConfiguration>(CertificateConfiguration.GlobalId, cancellationToken);
        if (certificate != null)
        {
            ThrowIfInvalidCertificate(certificate, logger);
            return;
        }

        logger.Information("Creating default CalvaDor certificate");
        // The generated certificate gets the subject cn=Octopus Portal and is attached to the new
        // configuration through ChangeX509Certificate before the insert.
        var newCertificate = certificateGenerator.GenerateNew("cn=Octopus Portal");
        var config = new CertificateConfiguration();
        config.ChangeX509Certificate(newCertificate);

        await transaction.InsertAsync(config, cancellationToken);
    }

    /// <summary>
    /// Mirrors the main certificate step for the gRPC record, again leaving the commit to the
    /// caller.
    /// </summary>
    public static async Task EnsureGrpcCertificate(ICertificateGenerator certificateGenerator, IRawRelationalTransaction transaction, ILogger logger, CancellationToken cancellationToken)
    {
        var certificate = await transaction.LoadAsync<GrpcCertificateConfiguration>(GrpcCertificateConfiguration.SingletonId, cancellationToken);
        if (certificate != null)
        {
            ThrowIfInvalidCertificate(certificate, logger);
            return;
        }

        logger.Information("Creating default CalvaDor gRPC certificate");
        // A separate subject, cn=Octopus gRPC, tells this certificate apart from the main one even
        // though both come from the same generator.
        var newCertificate = certificateGenerator.GenerateNew("cn=Octopus gRPC");
        var config = new GrpcCertificateConfiguration();
        config.ChangeX509Certificate(newCertificate);

        await transaction.InsertAsync(config, cancellationToken);
    }

    static void ThrowIfInvalidCertificate(ICertificateConfiguration certificate, ILogger logger)
    {
        // The stored base64 data is decoded through the encoder along with the logger. A null
        // CertificateData passes null on, and the encoder decides what happens then.
        var decodedCertificate = CertificateEncoder.FromBase64String(certificate.CertificateData?.Value, logger);
        // This is an ordinal string comparison, so data that decodes to a different certificate
        // than the stored thumbprint names throws a plain Exception listing both values.
        if (decodedCertificate.Thumbprint != certificate.Thumbprint)
        {
            throw new Exception($"The decoded CalvaDor certificate does not match the expected thumbprint.{Environment.NewLine}Decoded: '{decodedCertificate.Thumbprint}'{Environment.NewLine}Expected: '{certificate.Thumbprint}'");
        }
    }
}
