/*
 * Matches a deployment action to a DeploymentActionSlugPackage: by slug when one is present,
 * otherwise by id-or-name through the action's own IsMatch.
 */
namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public static class DeploymentProcessActionExtensionMethods
    {
        public static bool IsMatch(this DeploymentAction action, DeploymentActionSlugPackage deploymentActionSlugPackage)
        {
            return deploymentActionSlugPackage.DeploymentActionSlug == null 
                   ? action.IsMatch(deploymentActionSlugPackage.DeploymentActionId)  
                   : action.Slug == deploymentActionSlugPackage.DeploymentActionSlug.Value;
        }
    }
}
