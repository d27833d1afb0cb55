/*
 * Handles a package upload by running, inside the package's space, the automatic release creation
 * processor's notification that the package was pushed. The principal passed to it is resolved
 * from that same space scope, and the whole operation is timed and logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Autofac;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Users;
using Octopus.Core.Features.Packages;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Packages.AutomaticReleaseCreation;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Orchestration.Events.Rules.WhenAPackageIsUploaded
{
    [Endpoint("MessageBusEndpoint")]
    class NotifyArcThatAPackageWasUploaded : IEventuallyHandleEvent<PackageUploadedEvent>
    {
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly ILogger logger;

        public NotifyArcThatAPackageWasUploaded(ISpaceContextSwitcher spaceContextSwitcher, ILogger logger)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.logger = logger;
        }

        public async Task Handle(PackageUploadedEvent e, CancellationToken cancellationToken)
        {
            // The timed operation is flagged with a warning duration once it exceeds five seconds.
            using var op = logger.BeginTimedOperation("Package with Id: {PackageId} and Version: {Version} was uploaded. Handling notifying ARC...", e.PackageId, e.Version)
                .WithWarningDuration(TimeSpan.FromSeconds(5));

            await spaceContextSwitcher.PerformInSpaceContext<ILifetimeScope>(e.SpaceId, async (lifetimeScope, ct) =>
            {
                var uploadProcessor = lifetimeScope.Resolve<IAutomaticReleaseCreationPackageUploadProcessor>();
                var principal = lifetimeScope.Resolve<IOctopusPrincipalInternal>();
                await uploadProcessor.NotifyPackagePushed(principal, e.PackageId, e.Version, ct);
            }, cancellationToken);

            // Complete is reached only after the notification returns, so an exception thrown
            // inside the space context skips it.
            op.Complete();
        }
    }
}
