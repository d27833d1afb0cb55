/*
 * Binds an SSL certificate to an IP address and port through an injected registrar. Options for
 * address, port, certificate store and date validation are set at construction; the registrar adds
 * its own options and supplies the default store name. Start holds a named mutex so that only one
 * process updates the bindings at a time. An expired-certificate error is rethrown with a hint
 * about the skip option.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Certificates;
using Octopus.Core.WebPortal;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands;

public class SslCertificateCommand : AbstractStandardCommand
{
    /// <summary>
    /// How long Start waits for another process to release the named mutex before failing.
    /// </summary>
    readonly TimeSpan lockWaitPeriod = TimeSpan.FromSeconds(20);
    readonly IRegisterHttpSsl registerHttpSsl;
    /// <summary>
    /// Defaults used when --ip-address or --port are not given. Both are passed to the registrar as
    /// strings.
    /// </summary>
    string ipAddress = "0.0.0.0";
    string port = "443";
    string storeName;
    CertificateValidation validationOption;

    public SslCertificateCommand(
        IApplicationInstanceSelector instanceSelector,
        IRegisterHttpSsl registerHttpSsl,
        ILogger logger,
        ILogFileOnlyLogger logFileOnlyLogger)
        : base(instanceSelector, logger, logFileOnlyLogger)
    {
        this.registerHttpSsl = registerHttpSsl;

        Options.Add("ip-address=", $"The ip address to which the SSL certificate should be bound. Defaults to {ipAddress}.", v => ipAddress = v);
        Options.Add("port=", $"The port on which the SSL certificate should be bound. Defaults to {port}.", v => port = v);

        // The registrar adds its own command-line options to the same option set as this command's
        // options.
        registerHttpSsl.AddOptions(Options);

        storeName = registerHttpSsl.DefaultStoreName;
        Options.Add("certificate-store=",
            $"The name of the {registerHttpSsl.StoreLocation} certificate store in which the certificate can be found. Only {registerHttpSsl.SupportedStores.ReadableJoin("and")} are supported. Defaults to {registerHttpSsl.DefaultStoreName}.",
            v => storeName = v);

        // A flag with no value. Without it, validationOption keeps its default enum value.
        Options.Add("skip-certificate-date-validation", "Skips the certificate date validation and only logs a warning message instead.",
            _ => validationOption = CertificateValidation.AllowInvalidDate);
    }

    protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        // The mutex is named, so processes that use the same name share it and their binding
        // updates run one at a time.
        var lockScope = new Mutex(false, "SslCertificateCommand");

        // The timeout throws before the try block, so ReleaseMutex in finally only runs once the
        // mutex is held.
        if (!lockScope.WaitOne(lockWaitPeriod))
        {
            throw new ControlledFailureException($"Timed out after {lockWaitPeriod.TotalSeconds} seconds waiting to acquire exclusive lock to update SSL certificate bindings on this machine.");
        }

        try
        {
            registerHttpSsl.RegisterSsl(ipAddress, port, storeName, validationOption);
        }
        catch (CertificateExpiredException ex)
        {
            // Only the message is carried over, with the hint appended. The original exception is
            // not attached as an inner exception.
            throw new CertificateExpiredException(ex.Message + " Use --skip-certificate-date-validation to bypass this validation.");
        }
        finally
        {
            lockScope.ReleaseMutex();
        }
    }
}
