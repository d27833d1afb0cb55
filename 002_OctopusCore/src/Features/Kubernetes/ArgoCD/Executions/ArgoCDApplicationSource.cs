/*
 * Describes one application source by repository URL, target revision and path, with generated
 * deep cloning.
 */
using System;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Executions;

[GenerateIDeepCloneable]
public partial class ArgoCDApplicationSource
{
    public Uri RepoUrl { get; set; }
    public string TargetRevision { get; set; }
    public string Path { get; set; }
}
