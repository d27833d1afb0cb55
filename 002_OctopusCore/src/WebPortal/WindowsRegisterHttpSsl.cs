/*
 * On Windows, binds an SSL certificate from the LocalMachine store to an address and port with
 * netsh.exe, then records the binding in the listen-prefix configuration. RegisterSsl first
 * requires elevation, validates the port, address, store and certificate, and falls back to the
 * default store name when none is given. It then deletes any existing binding, ignoring a failed
 * exit code, and adds the new one. Output from both netsh runs is collected in one buffer: on
 * failure it is logged and thrown as a ControlledFailureException, and on success the listen
 * prefixes are updated. CertificateThumbprint has to be set, normally through the "thumbprint="
 * option, before RegisterSsl is called.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Octopus.Configuration;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.WebPortal
{
    [SupportedOSPlatform("Windows")]
    public class WindowsRegisterHttpSsl : RegisterHttpSslBase
    {
        private readonly ILogger logger;
        private readonly ICommandLineRunner commandLineRunner;
        private readonly ILogFileOnlyLogger logFileOnlyLogger;
        private readonly IWindowsLocalAdminRightsChecker localAdminRightsChecker;
        private readonly Lazy<IWritableListenPrefixesCertificateConfiguration> listenPrefixesConfiguration;
        private readonly ICertificateFinder certificateFinder;

        public WindowsRegisterHttpSsl(ILogger logger,
            ICommandLineRunner commandLineRunner,
            ILogFileOnlyLogger logFileOnlyLogger,
            IWindowsLocalAdminRightsChecker localAdminRightsChecker,
            System.Lazy<IWritableListenPrefixesCertificateConfiguration> listenPrefixesConfiguration,
            ICertificateFinder certificateFinder)
        {
            this.certificateFinder = certificateFinder;
            this.logger = logger;
            this.commandLineRunner = commandLineRunner;
            this.logFileOnlyLogger = logFileOnlyLogger;
            this.localAdminRightsChecker = localAdminRightsChecker;
            this.listenPrefixesConfiguration = listenPrefixesConfiguration;
        }

        /// <summary>
        /// Only these two store names are listed as supported, and both are looked up under
        /// LocalMachine.
        /// </summary>
        public override string[] SupportedStores => new[] { StoreNameMy, StoreNameHosting };

        public override StoreLocation StoreLocation => StoreLocation.LocalMachine;

        public override string DefaultStoreName => StoreNameMy;

        /// <summary>
        /// Starts empty, so ValidateCertificate rejects the call unless the thumbprint has been set
        /// beforehand.
        /// </summary>
        public string CertificateThumbprint { get; set; } = string.Empty;

        public override void AddOptions(Shared.Internals.Options.OptionSet options)
        {
            // Fills CertificateThumbprint from the command line, for example "--thumbprint=ABCD",
            // ahead of RegisterSsl.
            options.Add("thumbprint=", "The thumbprint of the SSL certificate.", v => CertificateThumbprint = v);
        }

        //netsh.exe was used over PKI for Win7, and is used by PKI as of Win8 -- 
        //see http://serverfault.com/questions/519809/windows-server-autobinding-clean-reinstall-of-windows-2008r2?noredirect=1#comment561645_519809
        //http://msdn.microsoft.com/en-us/library/windows/desktop/bb898354(v=vs.85).aspx
        public override void RegisterSsl(string address, string portNumber, string? certificateStoreName, CertificateValidation validationOption)
        {
            // Checked before any validation or netsh call, so a non-elevated run changes nothing.
            localAdminRightsChecker.AssertIsRunningElevated("This command requires elevation.");

            ValidatePort(portNumber);
            ValidateAddress(address);
            ValidateStoreName(certificateStoreName);
            // This validation receives the store name as passed in, possibly null or blank,
            // because the default is only filled in afterwards.
            ValidateCertificate(certificateStoreName, validationOption);

            // Shared by both netsh runs, so a failure message also includes the output of the
            // delete step.
            var errorMessage = new StringBuilder();

            if (string.IsNullOrWhiteSpace(certificateStoreName))
                certificateStoreName = DefaultStoreName;

            logger.Information("Clearing any existing SSL certificates on {Address}:{PortNumber}.", address, portNumber);
            // A failed exit code is ignored and the return value is not checked, so a missing
            // existing binding does not stop the add step.
            commandLineRunner.Execute(new CommandLineInvocation("netsh.exe", "http delete sslcert ipport=" + address + ":" + portNumber)
                { IgnoreFailedExitCode = true
                },
                message =>
                {
                    // Each callback writes to the log-file-only logger and also appends the text
                    // to the shared buffer.
                    logFileOnlyLogger.Information(message);
                    errorMessage.AppendLine(message);
                },
                message =>
                {
                    logFileOnlyLogger.Information(message);
                    errorMessage.AppendLine(message);
                },
                message =>
                {
                    logFileOnlyLogger.Error(message);
                    errorMessage.AppendLine(message);
                },
                (ex, message) =>
                {
                    // Exceptions add both the message and the full exception text to the buffer.
                    logFileOnlyLogger.Error(ex, message);
                    errorMessage.AppendLine(message);
                    errorMessage.AppendLine(ex.ToString());
                });

            logger.Information("Adding SSL certificate with thumbprint {Thumbprint} on {IpAddress}:{Port}.", CertificateThumbprint, address, portNumber);
            var arguments = $"http add sslcert ipport={address}:{portNumber} appid={{E2096A4C-2391-4BE1-9F17-E353F930E7F1}} certhash={CertificateThumbprint} certstorename={certificateStoreName}";
            // The add step's result decides the outcome: true leads to the configuration update,
            // anything else leads to the throw.
            if (commandLineRunner.Execute(new CommandLineInvocation("netsh.exe", arguments),
                message =>
                {
                    logFileOnlyLogger.Information(message);
                    errorMessage.AppendLine(message);
                },
                message =>
                {
                    logFileOnlyLogger.Information(message);
                    errorMessage.AppendLine(message);
                },
                message =>
                {
                    logFileOnlyLogger.Error(message);
                    errorMessage.AppendLine(message);
                },
                (ex, message) =>
                {
                    logFileOnlyLogger.Error(ex, message);
                    errorMessage.AppendLine(message);
                    errorMessage.AppendLine(ex.ToString());
                }))
            {
                // Updates the listen prefixes only after netsh reports success, so a failed
                // binding leaves the configuration unchanged.
                UpdateListenPrefixesInServerConfiguration(address, portNumber, listenPrefixesConfiguration.Value, CertificateThumbprint, logger);
                logger.Information("Successfully registered SSL certificate.");
            }
            else
            {
                // A failure is logged and then thrown, so the caller sees that registration failed.
                logger.Error("Failed to register SSL certificate. {ErrorMessage}", errorMessage.ToString());
                throw new ControlledFailureException("Failed to register SSL certificate. " + errorMessage);
            }
        }

        void ValidateCertificate(string? certificateStoreName, CertificateValidation validationOption)
        {
            // Empty is the initial value, meaning the option was never supplied.
            if (string.IsNullOrEmpty(CertificateThumbprint))
                throw new ControlledFailureException("Please provide the thumbprint of the SSL certificate you wish to apply.");

            // Rejects any non-hex character, so a thumbprint with spaces or colons such as "AB:CD"
            // fails.
            if (!Regex.IsMatch(CertificateThumbprint, "^[0-9A-Fa-f]+$"))
                throw new ControlledFailureException("The thumbprint of the SSL certificate may only contain hexadecimal characters.");

            // Loads the certificate to check that it can be found in the store with the given
            // validation option; the using disposes it right away without using it further.
            using var _ = certificateFinder.LoadCertificateByThumbprint(CertificateThumbprint, certificateStoreName, StoreLocation, validationOption);
        }
    }
}
