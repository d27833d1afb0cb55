/*
 * Runs a caller's callback against a WCF channel to one remote tentacle endpoint, then closes the
 * channel, or aborts it if the call fails. Call wraps a result-returning callback in
 * AssignableClosure so that CallOneWay can do all the work. CallOneWay adds the contract's suffix
 * to the endpoint and requires a local client certificate. It sets up custom server-certificate
 * validation against the endpoint's thumbprint and then invokes the callback.
 * Security-negotiation, timeout and endpoint-not-found failures get explanatory messages, and any
 * other exception is logged and rethrown unchanged.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using log4net;
using Octopus.Core.Model;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Security;

namespace CalvaDor.Proxies
{
    public class ClientBroker<TService> : IClientBroker<TService>
    {
        /// <summary>
        /// Provides the local certificate presented as the client credential; it is read on every
        /// call, so a missing certificate fails the call, not construction.
        /// </summary>
        readonly CertificateLookupCache certificates;
        readonly ILog log;

        public ClientBroker(CertificateLookupCache certificates, ILog log)
        {
            this.certificates = certificates;
            this.log = log;
        }

        /// <summary>
        /// Returns what the callback produced; if CallOneWay throws, the exception propagates and
        /// Result is never read.
        /// </summary>
        public TResult Call<TResult>(MachineEndpoint endpoint, Func<TService, TResult> callback)
        {
            // The closure keeps the callback's return value so that a void Action can carry it out
            // of CallOneWay.
            var closure = new AssignableClosure<TResult>(callback);
            CallOneWay(endpoint, closure.Execute);
            return closure.Result;
        }

        public void CallOneWay(MachineEndpoint endpoint, Action<TService> callback)
        {
            // Single() throws unless TService carries exactly one SuffixAttribute, so every
            // contract used with this broker must declare one.
            var contractAttribute = typeof(TService).GetCustomAttributes(true).OfType<SuffixAttribute>().Single();
            endpoint = endpoint.WithSuffix(contractAttribute.Suffix + "/");

            // The expected service identity is a fixed DNS name, not the endpoint's host name.
            var address = new EndpointAddress(endpoint.Uri, EndpointIdentity.CreateDnsIdentity("Octopus Tentacle"));

            // Checked before any factory exists, so a throw here leaves nothing to close or abort.
            if (certificates.Certificate == null) throw new Exception("An X509 certificate has not been installed. Please run the Octopus Certificate Manager application and install a new certificate pair.");

            var factory = new ChannelFactory<TService>(Bindings.CreateDefault());
            //http://connect.microsoft.com/VisualStudio/feedback/details/521141/system-servicemodel-securityaccessdeniedexception-cannot-impersonate-when-channelfactory-uses-username-clientcredentialtype-#tabs
            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            // In Custom mode WCF hands the server certificate to this validator instead of chain
            // trust; it receives only this endpoint's thumbprint and the Outbound direction.
            factory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new CertificateValidator(new[] { endpoint.Thumbprint }, CertificateValidationDirection.Outbound, log);
            // Revocation lists are not consulted for the server certificate.
            factory.Credentials.ServiceCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;
            factory.Credentials.ClientCertificate.Certificate = certificates.Certificate;

            var client = factory.CreateChannel(address);
            // The proxy is cast so that it can be closed or aborted; the null checks below cover a
            // proxy that does not implement ICommunicationObject.
            var closeable = client as ICommunicationObject;
            try
            {
                callback(client);
                
                // Close runs only after the callback returns normally; a throwing callback goes to
                // the catch blocks, which Abort instead, because closing a faulted channel can
                // itself throw.
                if (closeable != null) closeable.Close();
                factory.Close();
            }
            catch (SecurityNegotiationException ex)
            {
                if (closeable != null) closeable.Abort();
                factory.Abort();

                // Only a rejection with this message prefix is rewritten; other negotiation
                // failures fall through to be logged and rethrown with their original stack.
                if (ex.Message.StartsWith("The caller was not authenticated by the service"))
                {
                    throw new SecurityNegotiationException(string.Format(
                        "The remote tentacle '{0}' rejected a connection from this Calvador. " + 
                        "This happens when the tentacle does not have the thumbprint of this Octopus in its trusted Octopus list. " + 
                        "Please run the Programs->Tentacle Tools application on the remote machine, " +
                        "and verify than an entry for '{1}' exists in the list of Trusted Octopus Servers.",
                        endpoint.WithSuffix("/"), 
                        certificates.Certificate.Thumbprint));
                }

                log.Error(ex);
                throw;
            }
            catch (TimeoutException ex)
            {
                if (closeable != null) closeable.Abort();
                factory.Abort();

                // The new exception keeps the TimeoutException type so callers catching it still
                // match, but the original is only quoted in the message, not attached, and this
                // path is not logged.
                throw new TimeoutException(string.Format(
                    "Unable to communicate with the remote tentacle '{0}' . This happens when either the tentacle is offline, or when firewalls are preventing communication to the service. " + 
                    "Please verify that TCP port {1} is open on both the Windows Firewall and any other hardware/software firewalls between the machines, and that the Tentacle Windows Service is running on the remote machine. " +
                    "You can test the connection by browsing to '{0}' in a web browser from the Calvador. " +
                    "The error message given was: {2}", 
                    endpoint.WithSuffix("/"), 
                    endpoint.Uri.Port, 
                    ex.Message));
            }
            catch (EndpointNotFoundException ex)
            {
                if (closeable != null) closeable.Abort();
                factory.Abort();

                // Same explanatory message as the timeout case, keeping the
                // EndpointNotFoundException type.
                throw new EndpointNotFoundException(string.Format(
                    "Unable to communicate with the remote tentacle '{0}' . This happens when either the tentacle is offline, or when firewalls are preventing communication to the service. " + 
                    "Please verify that TCP port {1} is open on both the Windows Firewall and any other hardware/software firewalls between the machines, and that the Tentacle Windows Service is running on the remote machine. " +
                    "You can test the connection by browsing to '{0}' in a web browser from the Calvador. " +
                    "The error message given was: {2}", 
                    endpoint.WithSuffix("/"), 
                    endpoint.Uri.Port, 
                    ex.Message));
            }
            catch (Exception ex)
            {
                // Logged before the channel and factory are aborted, then rethrown with its
                // original stack.
                log.Error(ex);
                if (closeable != null) closeable.Abort();
                factory.Abort();
                throw;
            }
        }

        /// <summary>
        /// Adapts a Func to an Action: Execute stores the callback's return value in Result, which
        /// stays default(TResult) until Execute runs.
        /// </summary>
        class AssignableClosure<TResult>
        {
            readonly Func<TService, TResult> callback;
            public TResult Result;

            public AssignableClosure(Func<TService, TResult> callback)
            {
                this.callback = callback;
            }

            public void Execute(TService service)
            {
                Result = callback(service);
            }
        }
    }
}
