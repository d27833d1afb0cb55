/*
 * Polls a development step-package source as a periodic background service. Each pass does nothing
 * while the source is disabled. Otherwise it asks the acquirer for packages from that source and
 * publishes a StepPackageAcquiredEvent through the mediator only when at least one package comes
 * back.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.BackgroundServices;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.StepPackages
{
    public class DevStepPackageAcquirer : IPeriodicBackgroundService
    {
        private readonly IDevStepPackageSource devStepPackageSource;
        private readonly IStepPackageAcquirer acquirer;
        private readonly IMediator mediator;

        public DevStepPackageAcquirer(IDevStepPackageSource devStepPackageSource,
                                      IStepPackageAcquirer acquirer,
                                      IMediator mediator)
        {
            this.devStepPackageSource = devStepPackageSource;
            this.acquirer = acquirer;
            this.mediator = mediator;
        }

        public System.Guid InstanceId { get; } = System.Guid.NewGuid();

        /// <summary>
        /// Asks for the next pass five seconds after each one.
        /// </summary>
        public System.TimeSpan NextPollInterval => System.TimeSpan.FromSeconds(5);

        public async Task DoWork(CancellationToken cancellationToken)
        {
            if (!devStepPackageSource.IsEnabled)
                return;

            if ((await acquirer.AcquireStepPackages(devStepPackageSource, cancellationToken)).Any())
                await mediator.Publish(new StepPackageAcquiredEvent(), cancellationToken);
        }
    }
}
