/*
 * Models a polling tentacle target, which has a Uri and thumbprint like any tentacle but
 * references no related documents and contributes no variables. Every instance reports the one
 * shared polling target type. Cloning relies on the base copy constructor because this class adds
 * no fields of its own.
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
    public partial class PollingTentacleEndpoint : TentacleEndpoint, IPollingTentacleEndpoint, IDeepCloneable<PollingTentacleEndpoint>
    {
        /// <summary>
        /// Shared instance returned by DeploymentTargetType for every polling endpoint.
        /// </summary>
        public static readonly DeploymentTargetType PollingTentacleDeploymentTargetType = new DeploymentTargetType("TentacleActive", "Polling Tentacle");

        public PollingTentacleEndpoint()
        {
        }

        public PollingTentacleEndpoint(Uri uri, string thumbprint) : base(uri, thumbprint)
        {
        }

        public override DeploymentTargetType DeploymentTargetType => PollingTentacleDeploymentTargetType;

        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // Unlike the listening endpoint, there is no proxy here to report.
            yield break;
        }

        public override IEnumerable<Variable> ContributeVariables()
        {
            yield break;
        }
        
        /// <summary>
        /// Adds no fields, so everything is copied by the base.
        /// </summary>
        protected PollingTentacleEndpoint(PollingTentacleEndpoint source) : base(source)
        {
        }
    
        public override PollingTentacleEndpoint DeepClone()
        {
            return new PollingTentacleEndpoint(this);
        }
    }
}
