/*
 * Holds the polling variant of a tentacle communication configuration. It reports Polling as its
 * mode, returns no related documents and contributes no variables, so a Kubernetes endpoint that
 * uses it gets only its own namespace and journal variables. Cloning copies only the base Uri and
 * thumbprint.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class PollingTentacleEndpointConfiguration : TentacleEndpointConfiguration, IPollingTentacleEndpoint
    {
        public PollingTentacleEndpointConfiguration()
        {
        }

        /// <summary>
        /// This constructor is here purely to make test code easier to write. Not sure it really makes things any
        /// easier to read though.
        /// </summary>
        public PollingTentacleEndpointConfiguration(string uri, string thumbprint) : this(new Uri(uri), thumbprint)
        {
        }

        public PollingTentacleEndpointConfiguration(Uri uri, string thumbprint) : base(uri, thumbprint)
        {
        }

        /// <summary>
        /// Fixed Polling mode, matched against Listening in the listening configuration.
        /// </summary>
        public override TentacleCommunicationMode CommunicationMode => TentacleCommunicationMode.Polling;
        
        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // Yields nothing; a polling configuration has no proxy.
            yield break;
        }

        public override IEnumerable<Variable> ContributeVariables()
        {
            yield break;
        }
        
        /// <summary>
        /// Nothing beyond Uri and Thumbprint exists to copy.
        /// </summary>
        protected PollingTentacleEndpointConfiguration(PollingTentacleEndpointConfiguration source) : base(source)
        {
        }
    
        public override PollingTentacleEndpointConfiguration DeepClone()
        {
            return new PollingTentacleEndpointConfiguration(this);
        }
    }
}
