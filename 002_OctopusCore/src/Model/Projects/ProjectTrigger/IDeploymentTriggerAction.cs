namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    /// <summary>
    /// A trigger action that creates a release or deploys one, as opposed to one that runs
    /// runbooks.
    /// </summary>
    public interface IDeploymentTriggerAction
    {
    }
}
