/*
 * Models a Kubernetes agent deployment target that holds a tentacle communication configuration
 * and hands address, thumbprint, proxy, related documents and part of its variables to it. The
 * configuration is polling when the parameterless constructor is used, or the one passed in
 * otherwise. The endpoint adds its own agent details, upgrade lock and default namespace, and
 * turns the namespace into a variable. Cloning goes through the protected copy constructor, which
 * clones the nested configuration and agent details instead of sharing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class KubernetesTentacleEndpoint: Endpoint, IEndpointWithThumbprint, IEndpointWithProxy, IEndpointAcquiresContainerDependencies, IEndpointDoesNotHaveADeploymentJournal, IDeepCloneable<KubernetesTentacleEndpoint>
    {
        /// <summary>
        /// Starts with an empty polling configuration; Description dereferences its Uri, so set the
        /// Uri before reading Description or ToString.
        /// </summary>
        public KubernetesTentacleEndpoint()
        {
            TentacleEndpointConfiguration = new PollingTentacleEndpointConfiguration();
        }
        
        /// <summary>
        /// Stores the given configuration as is, with no null check; most members below dereference
        /// it.
        /// </summary>
        public KubernetesTentacleEndpoint(TentacleEndpointConfiguration tentacleEndpointConfiguration)
        {
            TentacleEndpointConfiguration = tentacleEndpointConfiguration;
        }
        
        public TentacleEndpointConfiguration TentacleEndpointConfiguration { get; set; }

        public KubernetesAgentDetails KubernetesAgentDetails { get; set; }
        
        public bool UpgradeLocked { get; set; }
        
        public string DefaultNamespace { get; set; }

        /// <summary>
        /// The target type is the same Kubernetes constant whether the configuration listens or
        /// polls.
        /// </summary>
        public override DeploymentTargetType DeploymentTargetType => KubernetesConstants.KubernetesTentacleDeploymentTargetType;
        
        public override string Description => TentacleEndpointConfiguration.Uri.ToString();

        /// <summary>
        /// The thumbprint lives on the configuration, so this explicit implementation is left out
        /// of JSON.
        /// </summary>
        [JsonIgnore]
        string IEndpointWithThumbprint.Thumbprint => TentacleEndpointConfiguration.Thumbprint;

        [JsonIgnore]
        public string ProxyId
        {
            // Only a listening configuration carries a proxy: for a polling one the getter returns
            // null and the setter does nothing.
            get => (TentacleEndpointConfiguration as IListeningTentacleEndpoint)?.ProxyId;
            set
            {
                if (TentacleEndpointConfiguration is IListeningTentacleEndpoint listeningConfiguration)
                    listeningConfiguration.ProxyId = value;
            }
        }

        public override bool ScriptConsoleSupported => true;

        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            return TentacleEndpointConfiguration.GetRelatedDocuments();
        }

        /// <summary>
        /// Appends the namespace and a skip-deployment-journal flag of "True" to the
        /// configuration's own variables; a listening configuration adds the hostname first, a
        /// polling one adds nothing.
        /// </summary>
        public override IEnumerable<Variable> ContributeVariables()
        {
            return TentacleEndpointConfiguration.ContributeVariables().Concat(new[]
            {
                new Variable(SpecialVariables.Action.Kubernetes.Namespace, DefaultNamespace),
                new Variable(SpecialVariables.Action.SkipDeploymentJournal, bool.TrueString)
            });
        }

        public override string ToString()
        {
            return Description;
        }
        
        
        protected KubernetesTentacleEndpoint(KubernetesTentacleEndpoint source) : base(source)
        {
            TentacleEndpointConfiguration = source.TentacleEndpointConfiguration?.DeepClone();
            KubernetesAgentDetails = source.KubernetesAgentDetails?.DeepClone();
            UpgradeLocked = source.UpgradeLocked;
            DefaultNamespace = source.DefaultNamespace;
            // This must come after the configuration is assigned, because the setter writes into
            // that configuration.
            ProxyId = source.ProxyId;
        }
    
        public override KubernetesTentacleEndpoint DeepClone()
        {
            return new KubernetesTentacleEndpoint(this);
        }
    }
}
