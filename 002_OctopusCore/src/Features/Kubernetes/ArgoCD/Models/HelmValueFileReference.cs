/*
 * Immutable record with value equality, holding a path, its full reference and the ref source.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

public record HelmValueFileReference(string Path, string FullReference, ArgoCDRefApplicationSource RefSource);
