/*
 * Contract for raising each kind of domain event; the implementation shown turns each call into an
 * event object and passes it to every observer. The details parameters default to null here, so a
 * call made through this interface may omit them, even where the implementing method declares no
 * default.
 */
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.DomainEvents
{
    public interface IDomainEventService
    {
        void RaiseServerStartedEvent();
        void RaiseServerStoppedEvent();
        void RaiseReleaseCreatedEvent(Release release, IOctopusPrincipal principal);
        void RaiseAutoDeployEvent(AutoDeployEventType eventType, AutoDeployItem autoDeployItem, string details = null);
        void RaiseDeploymentEvent(DeploymentEventType eventType, Deployment deployment);
        void RaiseMachineEvent(MachineEventType eventType, Machine machine, string details = null);
        void RaiseSpaceDeletedEvent(string spaceId);
    }

}
