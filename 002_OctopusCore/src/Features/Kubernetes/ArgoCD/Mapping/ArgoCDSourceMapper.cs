using Octopus.Core.Features.Kubernetes.ArgoCD.Domain;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;

/// <summary>
/// Turns one source of an application, as the controller reports it, into the stored source
/// linked to the project, environment and tenant its annotations name.
/// </summary>
static class ArgoCDSourceMapper
{
    public static ArgoCDApplicationSource MapSource(SpaceId spaceId,
        ApplicationSource source,
        Project? project,
        DeploymentEnvironmentBase? environment,
        Tenant? tenant,
        string? syncRevision,
        int index,
        SourceType? sourceType)
    {
        return new ArgoCDApplicationSource(spaceId,
            project,
            environment,
            tenant,
            source.RepoUrl,
            source.TargetRevision,
            source.Name,
            syncRevision,
            index,
            source.Path,
            source.Ref,
            sourceType,
            source.Helm?.ValueFiles);
    }
}
