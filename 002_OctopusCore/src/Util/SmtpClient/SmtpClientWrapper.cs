/*
 * Sends a System.Net.Mail message over SMTP with MailKit. Send creates a client, converts the
 * message to MIME, sends it and then disconnects. Creating the client works in this order: check
 * the configuration, attach a logging protocol logger and the certificate callback, let subclasses
 * adjust the client through ConfigureClient, connect under a retry policy, and then authenticate
 * with either a username and password or an OAuth token. Connecting and sending each get a fresh
 * retry policy built the same way.
 */
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Security;
using MimeKit;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.SmtpCredentials;
using Polly;
using Polly.Retry;
using Serilog;
using SmtpConfiguration = Octopus.Core.Model.Smtp.SmtpConfiguration;

namespace Octopus.Core.Util.SmtpClient
{
    public partial class SmtpClientWrapper : ISmtpClient
    {
        private readonly ILogger logger;
        /// <summary>
        /// Chooses the token generator for any credential that is not a username and password.
        /// </summary>
        private readonly OAuthTokenGeneratorFactory oAuthTokenGeneratorFactory;

        public SmtpClientWrapper(ILogger logger, OAuthTokenGeneratorFactory oAuthTokenGeneratorFactory)
        {
            this.logger = logger;
            this.oAuthTokenGeneratorFactory = oAuthTokenGeneratorFactory;
        }

        /// <summary>
        /// The using declaration disposes the client even when sending throws. DisconnectAsync with
        /// quit set to true sends QUIT only after a successful send, because an exception skips
        /// that line.
        /// </summary>
        public async Task Send(SmtpConfiguration configuration, System.Net.Mail.MailMessage message, CancellationToken cancellationToken)
        {
            using var client = await CreateSmtpClient(configuration, cancellationToken);

            var messageToSend = MimeMessage.CreateFromMailMessage(message);
            await SendEmailWithRetry(client, messageToSend, cancellationToken);
            await client.DisconnectAsync(true, cancellationToken);
        }

        /// <summary>
        /// Returns a connected client, authenticated when credentials exist, which the caller then
        /// owns. On any failure the client is disposed here and the exception is rethrown.
        /// </summary>
        async Task<MailKit.Net.Smtp.SmtpClient> CreateSmtpClient(SmtpConfiguration configuration, CancellationToken cancellationToken)
        {
            // This check runs before any network work, so an unconfigured server gives a clear
            // message rather than a connection error.
            if (configuration.IsConfigured() == false)
                throw new InvalidOperationException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

            var protocolLogger = new TraceLoggingProtocolLogger(logger);
            var client = new MailKit.Net.Smtp.SmtpClient(protocolLogger)
            {
                ServerCertificateValidationCallback = ServerCertificateValidationCallback
            };

            // When no timeout is configured, the MailKit client keeps its own default.
            if (configuration.Timeout.HasValue)
            {
                client.Timeout = configuration.Timeout.Value;
            }

            // Runs before connecting so that settings such as a proxy apply to the connection.
            ConfigureClient(client, configuration);

            try
            {
                // Allows up to five attempts: the first plus four retries. The cancellation token
                // passes through, and each attempt checks it.
                await CreateRetryPolicy($"Retrying connection to SMTP server ({configuration.SmtpHost}:{configuration.SmtpPort})").ExecuteAsync(
                    async ct =>
                    {
                        ct.ThrowIfCancellationRequested();

                        await TryConnectToSmtpHost(configuration, client, ct);
                    },
                    cancellationToken);

                // Null credentials mean the connection is used without authentication.
                if (configuration.Credentials != null)
                {
                    await AuthenticateClient(client, configuration, cancellationToken);
                }

                return client;
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so the caller of Send still sees the
                // original exception.
                logger.Error(e, "Failed to connect to SMTP server");
                // Disposed here because the caller never receives the client when creation fails.
                client.Dispose();
                throw;
            }
        }

        // This can be overridden to configure the MailKit client before connecting
        protected virtual void ConfigureClient(MailKit.Net.Smtp.SmtpClient client, SmtpConfiguration configuration)
        {
        }

        /// <summary>
        /// Every credential type other than username and password is treated as OAuth. The factory
        /// picks a generator for the credentials, and the token is sent through MailKit's OAuth2
        /// SASL mechanism with SendEmailFrom as the user name.
        /// </summary>
        private async Task AuthenticateClient(MailKit.Net.Smtp.SmtpClient client, SmtpConfiguration configuration, CancellationToken cancellationToken)
        {
            if (configuration.Credentials is UsernamePasswordSmtpCredentialDetails { } usernamePasswordCredentials)
            {
                // A missing password is sent as an empty string, not null.
                var passwordValue = usernamePasswordCredentials.Password?.Value ?? string.Empty;
                
                await client.AuthenticateAsync(new System.Net.NetworkCredential(usernamePasswordCredentials.Username, passwordValue), cancellationToken);
            }
            else
            {
                var oauthToken = await oAuthTokenGeneratorFactory.GetOAuthTokenGenerator(configuration.Credentials)
                                                                 .GenerateOAuthToken(configuration, cancellationToken);

                var oauth2 = new SaslMechanismOAuth2(configuration.SendEmailFrom, oauthToken);

                await client.AuthenticateAsync(oauth2, cancellationToken);
            }
        }

        /// <summary>
        /// On an SSL handshake failure, connects once more using StartTls when EnableSsl is set, or
        /// no TLS otherwise. The retry policy does not handle SslHandshakeException, so this is the
        /// only fallback for it, and a second handshake failure propagates. For example, with
        /// EnableSsl true, a first attempt using TLS on connect that fails its handshake is
        /// followed by a StartTls attempt.
        /// </summary>
        private async Task TryConnectToSmtpHost(SmtpConfiguration configuration,
                                                MailKit.Net.Smtp.SmtpClient client,
                                                CancellationToken cancellationToken)
        {
            try
            {
                // A missing port becomes 0, which MailKit resolves to a default port.
                await client.ConnectAsync(configuration.SmtpHost, configuration.SmtpPort?.Value ?? 0, configuration.EnableSsl, cancellationToken);
            }
            catch (SslHandshakeException e)
            {
                logger.Warning(e, "Connection attempt to SMTP host failed");
                await client.ConnectAsync(configuration.SmtpHost, configuration.SmtpPort?.Value ?? 0, configuration.EnableSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None, cancellationToken)
                            .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each attempt reuses the same connected client.
        /// </summary>
        async Task SendEmailWithRetry(MailKit.Net.Smtp.SmtpClient client, MimeMessage message, CancellationToken cancellationToken)
        {
            await CreateRetryPolicy("Retrying sending email").ExecuteAsync(
                async ct =>
                {
                    ct.ThrowIfCancellationRequested();

                    await client.SendAsync(message, ct).ConfigureAwait(false);
                },
                cancellationToken);
        }

        /// <summary>
        /// Logs the certificate and the status of each chain element at verbose level. The
        /// certificate is accepted only when there are no policy errors, and subclasses can
        /// override this.
        /// </summary>
        protected virtual bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            logger.Verbose("Server presented certificate with {Certificate}", certificate);
            // Element index 0 is the first element of the chain as built by X509Chain.
            for (var i = 0; i < chain.ChainElements.Count; i++)
            {
                var chainElement = chain.ChainElements[i];
                foreach (var chainStatusEntry in chainElement.ChainElementStatus)
                {
                    logger.Verbose("Certificate chain element {Index} has status {StatusInformation}", i, chainStatusEntry.StatusInformation);
                }

                logger.Verbose("Certificate chain element {Index} certificate details: {Certificate}", i, chainElement.Certificate);
            }
            
            var isValid = errors == System.Net.Security.SslPolicyErrors.None;
            if (errors == System.Net.Security.SslPolicyErrors.None)
            {
                logger.Verbose("Server certificate is valid");
            }
            else
            {
                logger.Warning("Server certificate is not valid");
            }

            return isValid;
        }

        /// <summary>
        /// Every exception except NotSupportedException and SslHandshakeException triggers a retry.
        /// There are four retries in all, with the delay and retry logging taken from
        /// RetryPolicyHelpers and the retry log labelled with the given operation text.
        /// </summary>
        AsyncRetryPolicy CreateRetryPolicy(string operation)
        {
            return Policy
                   .Handle<Exception>(ex => ex is not NotSupportedException && ex is not SslHandshakeException)
                   .WaitAndRetryAsync(4, RetryPolicyHelpers.DefaultExponentialBackoffDelay, RetryPolicyHelpers.LogRetry(logger, operation));
        }

        partial class TraceLoggingProtocolLogger : IProtocolLogger, IDisposable
        {
            readonly ILogger logger;

            public TraceLoggingProtocolLogger(ILogger logger)
            {
                this.logger = logger;
            }

            /// <summary>
            /// Holds nothing that needs releasing.
            /// </summary>
            public void Dispose()
            {
            }

            public void LogConnect(Uri uri)
            {
                logger.Verbose("Connected to SMTP server {Uri}", uri);
            }

            /// <summary>
            /// Decodes the bytes as UTF-8 and replaces each detected secret span with the same
            /// number of asterisks before logging. Because the replacement has the same length,
            /// later spans keep their positions: a secret at index 5 with length 8 becomes eight
            /// asterisks and the text length does not change.
            /// </summary>
            public void LogClient(byte[] buffer, int offset, int count)
            {
                var text = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
                var secrets = AuthenticationSecretDetector.DetectSecrets(buffer, offset, count);

                foreach (var secret in secrets)
                {
                    text = text.Remove(secret.StartIndex, secret.Length).Insert(secret.StartIndex, new string('*', secret.Length));
                }

                logger.Verbose("SMTP sent: {Message}", text);
            }

            /// <summary>
            /// Applies the same masking as LogClient to server responses.
            /// </summary>
            public void LogServer(byte[] buffer, int offset, int count)
            {
                var text = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
                var secrets = AuthenticationSecretDetector.DetectSecrets(buffer, offset, count);

                foreach (var secret in secrets)
                {
                    text = text.Remove(secret.StartIndex, secret.Length).Insert(secret.StartIndex, new string('*', secret.Length));
                }

                logger.Verbose("SMTP received: {Message}", text);
            }

            /// <summary>
            /// Defaults to a detector that finds nothing, so traffic is logged unmasked until
            /// another detector is assigned to this property.
            /// </summary>
            public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; } = new PassThroughAuthenticationSecretDetector();

            class PassThroughAuthenticationSecretDetector : IAuthenticationSecretDetector
            {
                /// <summary>
                /// Returns an empty list, so the masking loops in LogClient and LogServer do
                /// nothing.
                /// </summary>
                public IList<AuthenticationSecret> DetectSecrets(byte[] buffer, int offset, int count)
                {
                    return new List<AuthenticationSecret>();
                }
            }
        }
    }
}
