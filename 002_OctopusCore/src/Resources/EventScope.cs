/*
 * Scopes an event to the application, a project, a release or a deployment.
 */
namespace Octopus.Core.Resources
{
    public enum EventScope
    {
        Application,
        Project,
        Release,
        Deployment
    }
}
