/*
 * Lists four levels an event can be scoped to: application, project, release or deployment.
 */
namespace Octopus.Portal.ViewModels.Events
{
    public enum EventScope
    {
        Application,
        Project,
        Release,
        Deployment
    }
}
