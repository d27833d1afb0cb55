/*
 * Decides, when the web listen prefixes change, whether the Let's Encrypt integration must be
 * turned off. It stops early unless the old prefixes included an https binding, a connection
 * string is configured and the stored configuration is enabled. It then looks for a new https
 * prefix on the Let's Encrypt port. When one exists, it asks netsh which certificate is bound to
 * that port. It commits Enabled = false when the binding is gone, when netsh fails, or when the
 * bound certificate hash differs from the stored thumbprint. Any exception is logged as a warning
 * and swallowed.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Commands;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Configuration
{
    public class LetsEncryptWebListenPrefixModificationDetector : ILetsEncryptWebListenPrefixModificationDetector
    {
        readonly ISqlConnectionStringProvider connectionStringProvider;
        readonly IRawRelationalStore storeFactory;
        readonly ILogger logger;

        public LetsEncryptWebListenPrefixModificationDetector(
            ISqlConnectionStringProvider connectionStringProvider,
            IRawRelationalStore storeFactory,
            ILogger logger)
        {
            this.connectionStringProvider = connectionStringProvider;
            this.storeFactory = storeFactory;
            this.logger = logger;
        }

        public async ValueTask DisableLetsEncryptIfRequired(string[] existingListenPrefixes, string[] newListenPrefixes, Func<CancellationToken, ValueTask> initializeDatabaseIfRequired, CancellationToken cancellationToken)
        {
            try
            {
                // With no earlier prefixes there was no https binding to protect, so nothing
                // changes.
                if (!existingListenPrefixes.Any()) return;

                // Each prefix is parsed as a Uri, and a string that is not a valid absolute URI
                // throws into the catch below.
                var existingBindings = existingListenPrefixes.Select(x => new Uri(x)).ToArray();
                var newBindings = newListenPrefixes.Select(x => new Uri(x)).ToArray();

                // Only an https binding among the old prefixes can have been managed by Let's
                // Encrypt.
                if (!existingBindings.Any(x => x.Scheme == Uri.UriSchemeHttps))
                    return;

                // A blank connection string means there is no database to load the Let's Encrypt
                // configuration from, so the check is skipped.
                var allowDatabaseInitialization = !String.IsNullOrWhiteSpace(
                    connectionStringProvider.GetConnectionString());
                if (!allowDatabaseInitialization)
                    return;

                // We need to initialize the database so we can load the LE config
                await initializeDatabaseIfRequired(cancellationToken);

                string certificate;
                string uri;
                Uri newHttpsBinding;
                using (var transaction = await storeFactory.BeginTransactionAsync("ConfigureCommand",
                           cancellationToken, System.Data.IsolationLevel.ReadCommitted))
                {
                    var config = await transaction.LoadAsync<Core.Model.LetsEncrypt.LetsEncryptConfiguration>(
                        Core.Model.LetsEncrypt.LetsEncryptConfiguration.SingletonId, cancellationToken);

                    // Returning here disposes the transaction without a commit, so a disabled
                    // configuration is left as it was.
                    if (!config.Enabled) return;

                    certificate = config.CertificateThumbprint;
                    var letsEncryptPort = config.HttpsPort;
                    uri = "https://" + config.DnsName + (config.HttpsPort == 443 ? "" : $":{config.HttpsPort}");
                    // Matching is by scheme and port only; the host of the new prefix is not
                    // compared.
                    newHttpsBinding = newBindings.FirstOrDefault(x =>
                        x.Scheme == Uri.UriSchemeHttps && x.Port == letsEncryptPort);

                    if (newHttpsBinding == null)
                    {
                        logger.Warning(
                            "It appears that you have removed the binding that was being used by the Let's Encrypt integration ({Url:l}). We have disabled the Let's Encrypt integration.",
                            uri);
                    }
                    else
                    {
                        // Queries the certificate bound to the wildcard address on the matched
                        // port; IgnoreFailedExitCode lets a non-zero exit be inspected here
                        // instead of failing the run.
                        var cmd = new CommandLineInvocation("netsh.exe", $"http show sslcert ipport=0.0.0.0:{newHttpsBinding.Port}")
                        {
                            IgnoreFailedExitCode = true
                        };
                        var result = SilentProcessRunner.ExecuteCommand(cmd, cancellationToken);
                        // Output lines are joined and lowercased so that the thumbprint, also
                        // lowercased below, matches regardless of case.
                        var stdOut = string.Join(Environment.NewLine, result.Infos).ToLower();

                        // The expected text includes the exact spacing of the "certificate hash"
                        // line, so only a line in that layout counts as a match.
                        if (result.ExitCode == 0 && stdOut.Contains("certificate hash             : " + certificate.ToLower()))
                            // The certificate has not changed
                        {
                            return;
                        }

                        // A failed netsh call still falls through to disabling, because an
                        // unchanged certificate could not be confirmed.
                        if (result.ExitCode != 0)
                        {
                            logger.Warning(
                                "Failed to determine whether the SSL certificate bound to {Url} has changed. If you have modified this certificate to use a custom (non Let's Encrypt) certificate, please manually disable the Let's Encrypt integration. (netsh returned {ExitCode}.)",
                                uri, result.ExitCode);
                        }
                        else
                        {
                            logger.Verbose(
                                "Running the command '{CommandLine}' returned \n{StdOut}\n - we didn't find the expected thumbprint {Thumbprint}.",
                                cmd,
                                stdOut,
                                certificate);
                            logger.Warning(
                                "It appears that you have modified the SSL certificate for the https binding ({Url:l}) that is currently managed by the Let's Encrypt integration. To ensure that we don't overwrite your SSL certificate, we have disabled integration with Let's Encrypt.",
                                uri);
                        }
                    }

                    // Reached for a removed binding, a failed netsh call or a mismatched
                    // thumbprint; each of these paths logs its warning first.
                    config.Enabled = false;
                    transaction.Update(config);
                    await transaction.CommitAsync(cancellationToken);
                }
            }
            catch (Exception e)
            {
                // Covers URI parsing, database initialization, loading, netsh and commit errors;
                // unless CommitAsync completed, the integration stays enabled.
                logger.Warning(e,
                    "Failed to determine whether the Octopus Portal SSL certificate has changed. If you have modified this binding to use a custom (non Let's Encrypt) certificate, please manually disable the Let's Encrypt integration.");
                return;
            }
        }
    }
}
