/*
 * Registers the Kubernetes manifest services with Autofac and pulls in the ArgoCD module's
 * registrations.
 */
using Autofac;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ManifestInspection;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff;
using Octopus.Core.Features.Kubernetes.ManifestSanitizers;

namespace Octopus.Core.Features.Kubernetes;

public class KubernetesModule : Module
{       
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<AppliedManifestProcessor>().InstancePerDependency();
        // The three normalizers share one interface, so resolving
        // IEnumerable<IKubernetesManifestNormalizer> yields all of them, while resolving the
        // interface alone gets the last one registered.
        builder.RegisterType<KubernetesSecretManifestNormalizer>().As<IKubernetesManifestNormalizer>().InstancePerDependency();
        builder.RegisterType<KubernetesEndpointsManifestNormalizer>().As<IKubernetesManifestNormalizer>().InstancePerDependency();
        builder.RegisterType<KubernetesRolesManifestNormalizer>().As<IKubernetesManifestNormalizer>().InstancePerDependency();
        builder.RegisterType<ManifestNormalizer>().InstancePerDependency();
        builder.RegisterType<KubernetesResourceManifestContentLoader>().As<IKubernetesResourceManifestContentLoader>().InstancePerDependency();
        builder.RegisterType<AttachmentStoreManifestRepository>().As<IAttachmentStoreManifestRepository>().InstancePerDependency();
        // Unlike the rest, which are built anew on each resolve, the size recorder is one instance
        // shared across the root lifetime scope and every scope beneath it.
        builder.RegisterType<KubernetesResourceResourceManifestArtifactDirectoryDirectorySizeRecorder>()
            .As<IKubernetesResourceManifestArtifactDirectorySizeRecorder>()
            .InstancePerRootLifetimeScope();
        builder.RegisterModule<ArgoCDModule>();
    }
}
