/*
 * When a StepPackageAcquiredEvent arrives, this handler asks the registrar to register step
 * packages again. The event carries no data, so registration does not depend on which packages
 * were acquired.
 */
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.StepPackages
{
    public class ProcessAcquiredStepPackages : IEventuallyHandleEventOnEveryNode<StepPackageAcquiredEvent>
    {
        private readonly IStepPackageRegistrar registrar;

        public ProcessAcquiredStepPackages(IStepPackageRegistrar registrar)
        {
            this.registrar = registrar;
        }

        public async Task Handle(StepPackageAcquiredEvent e, CancellationToken cancellationToken)
        {
            await registrar.RegisterStepPackages(cancellationToken);
        }
    }
}
