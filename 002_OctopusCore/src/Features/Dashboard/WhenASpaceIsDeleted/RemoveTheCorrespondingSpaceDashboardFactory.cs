/*
 * Handles a space deletion by dropping that space's cached SpaceDashboardFactory, so a later
 * dashboard read for the same id creates a new one. Removing an id that has no entry does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Dashboard.WhenASpaceIsDeleted
{
    public class RemoveTheCorrespondingSpaceDashboardFactory : IHandleEvent<SpaceDeletedEvent>
    {
        readonly DashboardFactory dashboardFactory;

        public RemoveTheCorrespondingSpaceDashboardFactory(DashboardFactory dashboardFactory)
        {
            this.dashboardFactory = dashboardFactory;
        }

        public async Task Handle(SpaceDeletedEvent @event, CancellationToken cancellationToken)
        {
            await dashboardFactory.RemoveFactoryFor(@event.SpaceId, cancellationToken);
        }
    }
}
