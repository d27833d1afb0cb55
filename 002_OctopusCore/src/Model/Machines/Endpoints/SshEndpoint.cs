/*
 * Models an SSH deployment target given by host, port, fingerprint, host key algorithm, account,
 * optional proxy and a .NET Core platform value. Its Description is an ssh URI built from host and
 * port, and its only variable is the hostname. The proxy and account ids are reported as related
 * documents when set, proxy first. Cloning copies every field and clones the target type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class SshEndpoint : Endpoint, IEndpointWithAccount, IEndpointWithHostname, IEndpointWithProxy, IEndpointWithFingerprint, IDeepCloneable<SshEndpoint>
    {
        public override string Description => new UriBuilder("ssh", Host, Port).ToString();
        
        public override bool ScriptConsoleSupported => true;

        public string Host { get; set; }
        
        public int Port { get; set; }
        
        public string Fingerprint { get; set; }

        public string HostKeyAlgorithm { get; set; }
        
        public string AccountId { get; set; }
        
        public string ProxyId { get; set; }
        
        public string DotNetCorePlatform { get; set; }

        public override IEnumerable<Variable> ContributeVariables()
        {
            // Gives only the hostname, not the port or account.
            yield return new Variable(SpecialVariables.Machine.Hostname, Host);
        }
        
        public override string ToString()
        {
            return Description;
        }

        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // Each id is yielded only when non-empty, so zero, one or two documents come back.
            if (!string.IsNullOrEmpty(ProxyId))
                yield return (ProxyId, DocumentType.Proxy);
            if (!string.IsNullOrEmpty(AccountId))
                yield return (AccountId, DocumentType.Account);
        }

        /// <summary>
        /// Initialised to the shared SSH type; the copy constructor assigns a clone instead.
        /// </summary>
        public override DeploymentTargetType DeploymentTargetType { get; } = DeploymentTargetType.Ssh;

        public SshEndpoint()
        {
        }

        /// <summary>
        /// String and int fields are assigned directly; only the target type is cloned.
        /// </summary>
        protected SshEndpoint(SshEndpoint source) : base(source)
        {
            DeploymentTargetType = source.DeploymentTargetType?.DeepClone();
            Host = source.Host;
            Port = source.Port;
            Fingerprint = source.Fingerprint;
            HostKeyAlgorithm = source.HostKeyAlgorithm;
            AccountId = source.AccountId;
            ProxyId = source.ProxyId;
            DotNetCorePlatform = source.DotNetCorePlatform;
        }
    
        public override SshEndpoint DeepClone()
        {
            return new SshEndpoint(this);
        }
    }
}
