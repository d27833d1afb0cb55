namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Creates a deployment of a release. It carries the deployment's own fields (release,
/// environment, tenant, skipped steps, machines, form values, queue times), which the deployment
/// creator reads as a deployment resource.
/// </summary>
[MessageContract]
public class CreateDeploymentCommand : DeploymentResource, ICommand<CreateDeploymentCommand, CreateDeploymentResponse>, ISpaceScoped
{
}
