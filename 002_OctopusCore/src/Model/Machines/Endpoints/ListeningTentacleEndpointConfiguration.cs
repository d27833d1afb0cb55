/*
 * Holds the listening variant of a tentacle communication configuration: a Uri, a thumbprint and
 * an optional proxy id. It reports Listening as its mode, gives out the Uri's host as the machine
 * hostname variable, and lists the proxy as a related document when one is set. Cloning copies the
 * base fields and then the proxy id.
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
    public partial class ListeningTentacleEndpointConfiguration : TentacleEndpointConfiguration, IEndpointWithHostname, IEndpointWithProxy, IListeningTentacleEndpoint
    {
        public ListeningTentacleEndpointConfiguration()
        {
        }

        /// <summary>
        /// This constructor is here purely to make test code easier to write. Not sure it really makes things any
        /// easier to read though.
        /// </summary>
        public ListeningTentacleEndpointConfiguration(string uri, string thumbprint) : this(new Uri(uri), thumbprint)
        {
        }

        public ListeningTentacleEndpointConfiguration(Uri uri, string thumbprint) : base(uri, thumbprint)
        {
        }

        /// <summary>
        /// Fixed Listening mode; the polling configuration reports Polling instead.
        /// </summary>
        public override TentacleCommunicationMode CommunicationMode => TentacleCommunicationMode.Listening;

        [JsonIgnore] public string Host => Uri.Host;

        public string ProxyId { get; set; }

        public override IEnumerable<Variable> ContributeVariables()
        {
            // Yields only the hostname variable.
            yield return new Variable(SpecialVariables.Machine.Hostname, Host);
        }
        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // An unset proxy adds no related document.
            if (!string.IsNullOrEmpty(ProxyId))
            {
                yield return (ProxyId, DocumentType.Proxy);
            }
        }
        
        /// <summary>
        /// Uri and Thumbprint are copied by the base copy constructor.
        /// </summary>
        protected ListeningTentacleEndpointConfiguration(ListeningTentacleEndpointConfiguration source) : base(source)
        {
            ProxyId = source.ProxyId;
        }
    
        public override ListeningTentacleEndpointConfiguration DeepClone()
        {
            return new ListeningTentacleEndpointConfiguration(this);
        }
    }
}
