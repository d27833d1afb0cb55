/*
 * Obtains a Let's Encrypt certificate for one DNS name over ACME using the Certes library,
 * blocking on each asynchronous call. Register loads or creates the stored account key, then
 * reuses, updates or creates the ACME account and returns the context. Authorize takes that
 * context and answers an HTTP challenge by storing the token and key authorization in the
 * challenge repository. It polls until the challenge settles, then requests a certificate and
 * loads it as an X509Certificate2 with its private key. Each public method logs any exception to
 * its task log and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Octopus.Core.Extensions;
using Octopus.Core.Features.LetsEncrypt;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.LetsEncrypt
{
    public class LetsEncryptWrapper : ILetsEncryptWrapper
    {
        readonly ILetsEncryptChallengeRepository challengeRepository;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IClock clock;
        public LetsEncryptWrapper(ILetsEncryptChallengeRepository challengeRepository, ITaskLogFactory taskLogFactory, IUnitOfWorkExecutor unitOfWorkExecutor, IClock clock)
        {
            this.challengeRepository = challengeRepository;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
        }

        /// <summary>
        /// Asks the ACME server to validate the challenge and returns its current resource. If
        /// Validate throws, the resource is fetched instead, so the caller still gets a status to
        /// poll on.
        /// </summary>
        Challenge ValidateAndGetChallengeResource(IChallengeContext challengeContext, ITaskLog taskLog)
        {
            taskLog.Info("Requesting validation and checking authorization status");
            Challenge challenge;
            try
            {
                challenge = challengeContext.Validate().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Exceptions happen if the challenge response is incorrect AND they're normal on retries
                challenge = challengeContext.Resource().GetAwaiter().GetResult();
            }

            // A reported error is only logged; the caller decides success from the status.
            if (challenge.Error != null)
                taskLog.Warn($"Let's Encrypt reported an '{challenge.Error.Type}' error with the message: '{challenge.Error.Detail}'");
            return challenge;
        }

        public X509Certificate2 Authorize(AcmeContext context, ITaskLog authorizeTaskLog, string dnsName)
        {
            try
            {
                authorizeTaskLog.Info($"Creating new order for DNS name '{dnsName}'");
                // The order covers only dnsName, and the first of its authorizations is the one
                // whose HTTP challenge is answered.
                var order = context.NewOrder(new[] {dnsName}).GetAwaiter().GetResult();

                authorizeTaskLog.Info("Getting the authorization");
                var authContext = order.Authorizations().GetAwaiter().GetResult().First();

                authorizeTaskLog.Info("Getting the HTTP challenge");
                var challengeContext = authContext.Http().GetAwaiter().GetResult();
                var challengeResponse = challengeContext.KeyAuthz;

                // Add the route that Let's Encrypt will request when doing its HTTP challenge
                challengeRepository.AddChallengeResponse(challengeContext.Token, challengeResponse);

                var challengeVerifyUri = $"http://{dnsName}/.well-known/acme-challenge/{challengeContext.Token}";
                authorizeTaskLog.Info($"Waiting for request to {challengeVerifyUri} and responding with {challengeResponse}");

                // Give Let's Encrypt a few seconds before validating
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));

                var challenge = ValidateAndGetChallengeResource(challengeContext, authorizeTaskLog);

                // Wait for at least 2 minutes (plus the initial 3 seconds, and exponential timings below)
                var retryInSeconds = 5;
                // The deadline is only checked before each wait, so the last sleep can run past
                // it. With delays of 5, 10, 20 and 40 seconds, the check at about 75 seconds still
                // passes. The next 80-second sleep follows, and polling ends near 155 seconds plus
                // request time.
                var endTimeForAuthorize = clock.GetUtcTime().DateTime.AddSeconds(120);
                while ((challenge.Status is ChallengeStatus.Pending or ChallengeStatus.Processing) && clock.GetUtcTime().DateTime < endTimeForAuthorize)
                {
                    authorizeTaskLog.Info($"Authorization is still '{challenge.Status}'. Trying again in {retryInSeconds} seconds");
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(retryInSeconds));

                    challenge = ValidateAndGetChallengeResource(challengeContext, authorizeTaskLog);
                    
                    // Poll with a geometrically increasing interval
                    retryInSeconds *= 2;
                }

                // Any status other than Valid ends in a ControlledFailureException, including
                // Invalid or a Pending status that outlasted the deadline. The catch below logs it
                // before rethrowing.
                if (challenge.Status != ChallengeStatus.Valid)
                {
                    authorizeTaskLog.Warn($"The Let's Encrypt HTTP challenge failed with status '{challenge.Status}'.");
                    authorizeTaskLog.Warn($"Please ensure that the URL {challengeVerifyUri} is publicly accessible (to respond to authorization requests from LetsEncrypt.org), and that no firewalls or network devices are preventing it from responding on port 80 with the challenge response '{challengeResponse}'.");
                    throw new ControlledFailureException($"HTTP challenge by Let's Encrypt failed with status '{challenge.Status}'");
                }

                authorizeTaskLog.Info($"Authorization status is '{challenge.Status}'");
                taskLogFactory.Finish(authorizeTaskLog);
                var (cert, privateKey) = RequestCertificate(order, dnsName, authorizeTaskLog);
                return ConvertToPfx(cert, privateKey);
            }
            catch (Exception ex)
            {
                authorizeTaskLog.Error(ex);
                throw;
            }
        }

        (SensitiveString keyPem, bool wasAdded) GetOrAddAccountKey()
        {
            // Reads the singleton LetsEncryptConfiguration in a unit of work. When no key is
            // stored, it generates an ES256 key and saves it, so later runs reuse the same ACME
            // account. The lambda does no real awaiting, AsSync blocks until the unit of work
            // completes, and wasAdded tells Register the key is new.
            return unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken CancellationToken) =>
            {
                await Task.CompletedTask;
                var configuration = queryExecutor.LoadRequired<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);
                var wasAdded = false;

                // A null key and a blank key value both count as missing.
                if (string.IsNullOrWhiteSpace(configuration.AccountKeyPem?.Value))
                {
                    var key = KeyFactory.NewKey(KeyAlgorithm.ES256);
                    configuration.AccountKeyPem = key.ToPem().ToSensitiveString();
                    wasAdded = true;
                    queryExecutor.Update(configuration);
                }

                return (configuration.AccountKeyPem, wasAdded);
            }, CancellationToken.None).AsSync();
        }

        public AcmeContext Register(ITaskLog registerTaskLog, string registrationEmailAddress, bool acceptLetsEncryptTermsOfService)
        {
            try
            {
                // A key created just now cannot have an account yet, so the lookup below is
                // skipped and a new account is registered.
                var (keyPem, wasAdded) = GetOrAddAccountKey();

                var context = new AcmeContext(WellKnownServers.LetsEncryptV2, KeyFactory.FromPem(keyPem?.Value));

                IAccountContext? acme = null;

                if (!wasAdded)
                {
                    try
                    {
                        // Any failure in this lookup or the update drops to the catch, which
                        // clears acme so that a new account is registered instead.
                        acme = context.Account().GetAwaiter().GetResult();
                        var acmeContacts = acme.Resource().GetAwaiter().GetResult().Contact ?? new List<string>();
                        registerTaskLog.Info("Found an existing ACME account");

                        var emailContacts = new[] { "mailto:" + registrationEmailAddress };
                        // Contacts are compared as an ordered sequence, so the account is updated
                        // unless it holds exactly the single mailto entry for this address. A
                        // missing contact list counts as empty.
                        if (!emailContacts.SequenceEqual(acmeContacts))
                        {
                            registerTaskLog.Info("Updating the contact information on the existing ACME account, from " +
                                acmeContacts.Select(x => "'" + x + "'").ReadableJoin("and") + " to " +
                                emailContacts.Select(x => "'" + x + "'").ReadableJoin("and")
                            );

                            // On this path the terms flag goes to Update as given; the refusal
                            // below applies only when a new account is created.
                            acme.Update(emailContacts, acceptLetsEncryptTermsOfService).GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception ex)
                    {
                        acme = null;
                        registerTaskLog.Warn(ex, "Could not load and update the existing ACME account");
                    }
                }

                if (acme is null)
                {
                    registerTaskLog.Info("Registering using email address '" + registrationEmailAddress + "'");
                    var tos = context.TermsOfService().GetAwaiter().GetResult();
                    // The terms URL is fetched first so the refusal message can cite it.
                    if (!acceptLetsEncryptTermsOfService)
                    {
                        throw new ControlledFailureException("You must accept the Let's Encrypt terms of service (current version available at " +
                            tos + ") to continue");
                    }
                    registerTaskLog.Info("Accepting the Let's encrypt terms of service at " + tos);
                    context.NewAccount(registrationEmailAddress, acceptLetsEncryptTermsOfService).GetAwaiter().GetResult();
                }

                // The log is finished only on success; failures reach the catch, which logs the
                // error and rethrows.
                taskLogFactory.Finish(registerTaskLog);

                return context;
            }
            catch (Exception ex)
            {
                registerTaskLog.Error(ex);
                throw;
            }
        }

        (CertificateChain certificateChain, IKey privateKey) RequestCertificate(IOrderContext order, string dnsName, ITaskLog taskLog)
        {
            taskLog.Info($"Requesting new certificate for 'CN={dnsName}'");

            // The certificate gets its own freshly generated ES256 key, separate from the stored
            // account key.
            var key = KeyFactory.NewKey(KeyAlgorithm.ES256);

            var cert = order.Generate(new CsrInfo
                                      {
                                          CommonName = dnsName,
                                      }, key).GetAwaiter().GetResult();

            return (cert, key);
        }

        static X509Certificate2 ConvertToPfx(CertificateChain cert, IKey privateKey)
        {
            const string password = "abcd1234";
            // The chain and private key are bundled into PFX bytes under a fixed password, and the
            // same password is used to load them below.
            var bytes = cert.ToPfx(privateKey)
                .Build("OctopusPortal", password);

            // These flags put the key in the machine key set, mark it exportable and persist it,
            // so the returned certificate carries a usable private key.
            return new X509Certificate2(bytes, password,
                X509KeyStorageFlags.MachineKeySet |
                X509KeyStorageFlags.Exportable |
                X509KeyStorageFlags.PersistKeySet);
        }
    }
}
