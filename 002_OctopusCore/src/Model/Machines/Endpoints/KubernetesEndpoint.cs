/*
 * Describes a Kubernetes cluster target: its URL, cluster certificate, namespace, TLS setting,
 * proxy, worker pool and one pluggable authentication object. ContributeVariables turns these
 * values into deployment variables, and GetRelatedDocuments lists the ids of the proxy,
 * certificates, account and worker pool it refers to. The runtime type of Authentication decides
 * the extra values: the AWS and Azure classes supply cluster names, the certificate class supplies
 * a client certificate, and the standard class and its subclasses supply AccountId.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class KubernetesEndpoint : Endpoint, IEndpointWithAccount, IEndpointWithProxy, IRunsOnAWorker, IEndpointWithExpandableCertificate, IDeepCloneable<KubernetesEndpoint>
    {
        /// <summary>
        /// Falls back to a fixed label when ClusterUrl is null or empty.
        /// </summary>
        public override string Description => string.IsNullOrEmpty(ClusterUrl) ? "(Kubernetes cluster)" : ClusterUrl;
        public string ClusterCertificate { get; set; }
        public string ClusterUrl { get; set; }
        public string Namespace { get; set; }
        public string SkipTlsVerification { get; set; }
        public string ProxyId { get; set; }
        public IEndpointWithMultipleAuthentication Authentication { get; set; }

        public override IEnumerable<Variable> ContributeVariables()
        {
            yield return new Variable(SpecialVariables.Action.Kubernetes.ClusterUrl, ClusterUrl);
            yield return new Variable(SpecialVariables.Action.Kubernetes.ClusterCertificate, ClusterCertificate);
            yield return new Variable(SpecialVariables.Action.Kubernetes.Namespace, Namespace);
            yield return new Variable(SpecialVariables.Action.Kubernetes.SkipTlsVerification, SkipTlsVerification);
            yield return new Variable(SpecialVariables.Action.Kubernetes.ProxyId, ProxyId);
            // These as-casts give null when Authentication is of another type, so all eight
            // variables above are emitted for every endpoint, some of them with null values.
            yield return new Variable(SpecialVariables.Action.Kubernetes.EksClusterName, (Authentication as KubernetesAwsAuthentication)?.ClusterName);
            yield return new Variable(SpecialVariables.Action.Kubernetes.AksClusterName, (Authentication as KubernetesAzureAuthentication)?.ClusterName);
            yield return new Variable(SpecialVariables.Action.Kubernetes.AksClusterResourceGroup, (Authentication as KubernetesAzureAuthentication)?.ClusterResourceGroup);

            // Only certificate authentication adds client certificate variables; an empty
            // ClientCertificate still yields the named variable but skips the certificate-typed
            // one.
            if (Authentication is KubernetesCertificateAuthentication certificateAccountWithAccess)
            {
                yield return new Variable(SpecialVariables.Action.Kubernetes.ClientCertificate,
                    certificateAccountWithAccess?.ClientCertificate);

                if (!string.IsNullOrEmpty(certificateAccountWithAccess?.ClientCertificate))
                {
                    // The certificate reference is both the name and the value of a variable typed
                    // Certificate.
                    yield return new Variable(certificateAccountWithAccess?.ClientCertificate,
                            certificateAccountWithAccess?.ClientCertificate, VariableType.Certificate);
                }
            }

            if (!string.IsNullOrEmpty(ClusterCertificate))
            {
                yield return new Variable(ClusterCertificate, ClusterCertificate, VariableType.Certificate);
            }
        }

        /// <summary>
        /// Yields only non-empty ids, each tagged with the document type it refers to; certificate
        /// authentication adds its client certificate, and standard-account authentication adds its
        /// account.
        /// </summary>
        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            {
                if (!string.IsNullOrEmpty(ProxyId))
                {
                    yield return (ProxyId, DocumentType.Proxy);
                }

                if (!string.IsNullOrEmpty(ClusterCertificate))
                {
                    yield return (ClusterCertificate, DocumentType.Certificate);
                }

                if (Authentication is KubernetesCertificateAuthentication certificateAccountWithAccess)
                {
                    if (!string.IsNullOrEmpty(certificateAccountWithAccess?.ClientCertificate))
                    {
                        yield return (certificateAccountWithAccess?.ClientCertificate, DocumentType.Certificate);
                    }
                }

                if (!string.IsNullOrEmpty(AccountId))
                {
                    yield return (AccountId, DocumentType.Account);
                }

                if (!string.IsNullOrEmpty(DefaultWorkerPoolId))
                {
                    yield return (DefaultWorkerPoolId, DocumentType.WorkerPool);
                }
            }
        }

        public string DefaultWorkerPoolId { get; set; }

        /// <summary>
        /// KubernetesAwsAuthentication and KubernetesAzureAuthentication derive from the standard
        /// class, so they give their AccountId; certificate or null authentication gives null.
        /// </summary>
        public string AccountId => (Authentication as KubernetesStandardAccountAuthentication)?.AccountId;

        public override DeploymentTargetType DeploymentTargetType { get; } = DeploymentTargetType.Kubernetes;
    }
}
