/*
 * Names one Argo CD gateway by id, with generated deep cloning.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Executions;

[GenerateIDeepCloneable]
public partial class ArgoCDGateway
{
    public string Id { get; set;}
    public string Name { get; set;}
}
