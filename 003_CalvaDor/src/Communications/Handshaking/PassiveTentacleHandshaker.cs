/*
 * Performs one handshake with a listening tentacle over secure TCP and returns its Squid and
 * certificate thumbprint. PassiveTentacleHandshaker is a transient actor created by a
 * PassiveTentacleHandshakeRequest. Receive posts a JSON HandshakeRequest holding this server's
 * space name to the machine's /handshake path, and it either pins the expected thumbprint or
 * accepts any certificate and records its thumbprint. The response callback ends the supervised
 * activity with Fail on a non-Ok status, or with Succeed carrying a PassiveTentacleHandshakeReply,
 * the reply type both Squid finders wait for.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages;
using Octopus.Shared.Communications.Handshaking;
using Pipefish;
using Pipefish.Errors;
using Pipefish.Messages;
using Pipefish.Transport.SecureTcp;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Util;

namespace CalvaDor.Communications.Handshaking
{
    [Description("Tentacle Handshake Attempt")]
    public class PassiveTentacleHandshaker : TransientActor, ICreatedBy<PassiveTentacleHandshakeRequest>, IReceive<PassiveTentacleHandshakeRequest>
    {
        private readonly CertificateLookupCache certificateLookupCache;
        private readonly ISupervisedActivity supervised;

        public PassiveTentacleHandshaker(CertificateLookupCache certificateLookupCache)
        {
            this.certificateLookupCache = certificateLookupCache;

            // The outcome leaves this actor through this aspect: the response callback below calls
            // Fail or Succeed on it.
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public void Receive(PassiveTentacleHandshakeRequest message)
        {
            var uri = new Uri("https://" + message.Host + ":" + message.Port);
            var squidUri = new Uri(uri, "/handshake");
            supervised.Activity.VerboseFormat("Sending handshake request to {0}", squidUri);

            // Note: the hostname here does not matter anymore... But given backwards
            // compatibility with Tentacles, we may need to use that field some way, or
            // send more info than just the server's Squid in this request
            var request = new HandshakeRequest() { Squid = Space.Name };
            var json = Json.Serialize(request);

            // Set in whichever branch runs, so the reply can carry either the expected thumbprint
            // or the one read from the certificate the tentacle presents.
            string thumbprint = null;
            SecureTcpRequest tcpRequest;
            if (message.ExpectedThumbprint != null)
            {
                // If we want to validate the thumbprint, pass it in... if it does not match we will be rejected
                tcpRequest = new SecureTcpRequest(Method.Post, squidUri, message.ExpectedThumbprint, json);
                thumbprint = message.ExpectedThumbprint;
            }
            else
            {
                // If we don't know the thumbprint, then we need to accept it, and speak first
                tcpRequest = new SecureTcpRequest(Method.Post, squidUri, cert =>
                {
                    thumbprint = cert.Thumbprint;
                    return AuthorizationResult.Authorized;
                }, new MemoryStream(Encoding.UTF8.GetBytes(json)));
            }

            // The client presents the certificate from the lookup cache as this server's own.
            var tcpClient = new SecureTcpClient(certificateLookupCache.Certificate);
            tcpClient.Send(tcpRequest, response =>
            {
                // A non-Ok status fails the activity, using the status text and the response body
                // as the error, and Succeed is not called.
                if (response.StatusCode != Pipefish.Transport.SecureTcp.StatusCode.Ok)
                {
                    var error = new Error("Handshake failed: " + response.StatusText, response.ReadContentAsText());
                    supervised.Fail(new PipefishCommunicationException(error));
                    return;
                }

                var reply = Json.Deserialize<HandshakeResponse>(response.ReadContentAsText());
                supervised.Activity.VerboseFormat("Discovered machine with SQUID {0} and thumbprint {1}", reply.Squid, thumbprint);

                // Hostname comes from the tentacle's response, not from the request's Host.
                supervised.Succeed(new PassiveTentacleHandshakeReply(reply.Squid, thumbprint, reply.Hostname));
            });
        }
    }

    public class PassiveTentacleHandshakeReply : IMessage
    {
        public string Squid { get; private set; }
        public string Thumbprint { get; private set; }
        public string Hostname { get; private set; }

        public PassiveTentacleHandshakeReply(string squid, string thumbprint, string hostname)
        {
            Squid = squid;
            Thumbprint = thumbprint;
            Hostname = hostname;
        }
    }

    /// <summary>
    /// ExpectedThumbprint defaults to null, which selects the accept-any-certificate branch in
    /// Receive.
    /// </summary>
    public class PassiveTentacleHandshakeRequest : ICorrelatedMessage
    {
        public LoggerReference Logger { get; private set; }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public string ExpectedThumbprint { get; private set; }

        public PassiveTentacleHandshakeRequest(LoggerReference logger, string host, int port, string expectedThumbprint = null)
        {
            Logger = logger;
            Host = host;
            Port = port;
            ExpectedThumbprint = expectedThumbprint;
        }
    }
}
