/*
 * Splits ArgoCD applications, each paired with its gateway, into a deployable collection and an
 * undeployable one.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public record ArgoCDApplicationsForDeploymentResult(
    IReadOnlyCollection<(ArgoCDApplication Application, ArgoCDGateway ArgoCDGateway)> DeployableApplications,
    IReadOnlyCollection<(ArgoCDApplication Application, ArgoCDGateway ArgoCDGateway)> UndeployableApplications
);
