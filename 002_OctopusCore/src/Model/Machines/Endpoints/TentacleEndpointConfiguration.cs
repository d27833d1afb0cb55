/*
 * Defines the shared shape of a tentacle communication configuration: Uri, thumbprint, a
 * communication mode and the related documents and variables each mode supplies. The listening and
 * polling subclasses implement the abstract members. A Kubernetes endpoint holds one of these and
 * forwards its calls to it. Subclasses chain to the protected copy constructor, which copies the
 * Uri and thumbprint.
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
    public abstract partial class TentacleEndpointConfiguration: IEndpointWithThumbprint, ITentacleEndpoint, IDeepCloneable<TentacleEndpointConfiguration>
    {
        /// <summary>
        /// Each subclass returns a fixed value: Listening or Polling.
        /// </summary>
        public abstract TentacleCommunicationMode CommunicationMode { get; }

        public abstract IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments();
        public abstract IEnumerable<Variable> ContributeVariables();
        
        // Used by the repository. If you use this directly, be sure to set the Uri and Thumbprint.
        protected TentacleEndpointConfiguration()
        {
        }

        protected TentacleEndpointConfiguration(Uri uri, string thumbprint)
        {
            Uri = uri;
            Thumbprint = thumbprint;
        }

        public string Thumbprint { get; set; }

        public Uri Uri { get; set; }

        protected TentacleEndpointConfiguration(TentacleEndpointConfiguration source)
        {
            // Uri is copied by reference, which is enough because Uri is immutable.
            Thumbprint = source.Thumbprint;
            Uri = source.Uri;
        }
    
        /// <summary>
        /// Subclasses override this with their own return type, so clones keep their concrete
        /// configuration type.
        /// </summary>
        public abstract TentacleEndpointConfiguration DeepClone();
    }
}
