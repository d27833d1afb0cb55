/*
 * Models a listening tentacle target that is reached at a stored Uri, checked by thumbprint, and
 * optionally routed through a proxy. The host name is taken from the Uri and given out as the
 * machine hostname variable. The proxy id is reported as a related document only when it is set.
 * Cloning copies the base fields through the base copy constructor and then the proxy id.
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
    public partial class ListeningTentacleEndpoint : TentacleEndpoint, IEndpointWithHostname, IEndpointWithProxy, IListeningTentacleEndpoint, IDeepCloneable<ListeningTentacleEndpoint>
    {
        /// <summary>
        /// One shared instance returned by every listening endpoint's DeploymentTargetType.
        /// </summary>
        public static readonly DeploymentTargetType ListeningTentacleDeploymentTargetType = new DeploymentTargetType("TentaclePassive", "Listening Tentacle");
        
        public ListeningTentacleEndpoint()
        {
        }

        /// <summary>
        /// This constructor is here purely to make test code easier to write. Not sure it really makes things any
        /// easier to read though.
        /// </summary>
        public ListeningTentacleEndpoint(string uri, string thumbprint) : this(new Uri(uri), thumbprint)
        {
        }

        public ListeningTentacleEndpoint(Uri uri, string thumbprint) : base(uri, thumbprint)
        {
        }

        [JsonIgnore] public string Host => Uri.Host;

        public override DeploymentTargetType DeploymentTargetType => ListeningTentacleDeploymentTargetType;

        public string ProxyId { get; set; }

        public override IEnumerable<Variable> ContributeVariables()
        {
            // The hostname is the only variable this endpoint contributes.
            yield return new Variable(SpecialVariables.Machine.Hostname, Host);
        }
        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // Null or empty means no proxy, so nothing is yielded.
            if (!string.IsNullOrEmpty(ProxyId))
            {
                yield return (ProxyId, DocumentType.Proxy);
            }
        }
        
        /// <summary>
        /// Thumbprint, Uri and UpgradeLocked come from the base copy constructor.
        /// </summary>
        protected ListeningTentacleEndpoint(ListeningTentacleEndpoint source) : base(source)
        {
            ProxyId = source.ProxyId;
        }
    
        public override ListeningTentacleEndpoint DeepClone()
        {
            return new ListeningTentacleEndpoint(this);
        }
    }
}
