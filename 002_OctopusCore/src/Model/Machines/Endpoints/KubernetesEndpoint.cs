using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Variables;
using Octopus.Extensibility.Actions;
using SpecialVariables = Octopus.Core.Variables.SpecialVariables;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;

namespace Octopus.Core.Model.Machines.Endpoints
{
    /// <summary>
    /// A Kubernetes cluster target. The Authentication object decides which account, cluster name
    /// or client certificate variables get values.
    /// </summary>
    public class KubernetesEndpoint : Endpoint, IEndpointWithAccount, IEndpointWithProxy, IRunsOnAWorker, IEndpointWithExpandableCertificate
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.Kubernetes;
        public string ClusterCertificate { get; set; }
        public string ClusterUrl { get; set; }
        public string Namespace { get; set; }
        public string SkipTlsVerification { get; set; }
        public string ProxyId { get; set; }
        public IEndpointWithMultipleAuthentication Authentication { get; set; }

        public override void ContributeVariables(VariableCollection variables)
        {
            base.ContributeVariables(variables);

            variables.Add(SpecialVariables.Action.Kubernetes.ClusterUrl, ClusterUrl);
            variables.Add(SpecialVariables.Action.Kubernetes.ClusterCertificate, ClusterCertificate);
            variables.Add(SpecialVariables.Action.Kubernetes.Namespace, Namespace);
            variables.Add(SpecialVariables.Action.Kubernetes.SkipTlsVerification, SkipTlsVerification);
            variables.Add(SpecialVariables.Action.Kubernetes.ProxyId, ProxyId);
            // These three are added whatever the authentication kind, with a null value when it is
            // another kind.
            variables.Add(SpecialVariables.Action.Kubernetes.EksClusterName, (Authentication as KubernetesAwsAuthentication)?.ClusterName);
            variables.Add(SpecialVariables.Action.Kubernetes.AksClusterName, (Authentication as KubernetesAzureAuthentication)?.ClusterName);
            variables.Add(SpecialVariables.Action.Kubernetes.AksClusterResourceGroup, (Authentication as KubernetesAzureAuthentication)?.ClusterResourceGroup);

            // The client certificate is added as a plain variable. When it is non-empty it is also
            // declared with the certificate type, using its own value as the declaration name.
            if (Authentication is KubernetesCertificateAuthentication certificateAccountWithAccess)
            {
                variables.Add(SpecialVariables.Action.Kubernetes.ClientCertificate,
                    certificateAccountWithAccess?.ClientCertificate);

                if (!string.IsNullOrEmpty(certificateAccountWithAccess?.ClientCertificate))
                {
                    var clientCertBuilder = new VariableDeclarationBuilder(
                        new VariableDeclaration(certificateAccountWithAccess?.ClientCertificate,
                            certificateAccountWithAccess?.ClientCertificate));
                    clientCertBuilder.SetType(VariableType.Certificate);
                    variables.Add(clientCertBuilder);
                }
            }

            // The cluster certificate is declared the same way, so certificate-typed handling
            // applies to it.
            if (!string.IsNullOrEmpty(ClusterCertificate))
            {
                var certVariableDeclarationBuilder =
                                new VariableDeclarationBuilder(new VariableDeclaration(ClusterCertificate, ClusterCertificate));
                certVariableDeclarationBuilder.SetType(VariableType.Certificate);
                variables.Add(certVariableDeclarationBuilder);
            }
        }

        /// <summary>
        /// Computed from other properties, so it is kept out of the JSON document. It yields each
        /// referenced id with the document type that id must resolve to. Empty or null ids are
        /// skipped.
        /// </summary>
        [JsonIgnore]
        public override IEnumerable<(string, System.Type)> RelatedDocuments
        {
            get
            {
                foreach (var item in base.RelatedDocuments)
                {
                    yield return item;
                }

                if (!string.IsNullOrEmpty(ProxyId))
                {
                    yield return (ProxyId, typeof(Proxy));
                }

                if (!string.IsNullOrEmpty(ClusterCertificate))
                {
                    yield return (ClusterCertificate, typeof(Core.Model.Certificates.Certificate));
                }

                if (Authentication is KubernetesCertificateAuthentication certificateAccountWithAccess)
                {
                    if (!string.IsNullOrEmpty(certificateAccountWithAccess?.ClientCertificate))
                    {
                        yield return (certificateAccountWithAccess?.ClientCertificate, typeof(Core.Model.Certificates.Certificate));
                    }
                }

                if (!string.IsNullOrEmpty(AccountId))
                {
                    yield return (AccountId, typeof(Account));
                }

                if (!string.IsNullOrEmpty(DefaultWorkerPoolId))
                {
                    yield return (DefaultWorkerPoolId, typeof(WorkerPool));
                }
            }
        }

        public string DefaultWorkerPoolId { get; set; }

        /// <summary>
        /// Only the standard, AWS and Azure authentications derive from the standard account class.
        /// Any other kind gives null here.
        /// </summary>
        public string AccountId => (Authentication as KubernetesStandardAccountAuthentication)?.AccountId;

        public override DeploymentTargetType DeploymentTargetType { get; } = DeploymentTargetType.Kubernetes;
    }
}
