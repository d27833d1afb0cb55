/*
 * Creates one deployment target from a create command and returns it as a machine resource. Handle
 * takes a fresh id from the document store and maps the command into a model with it. It then
 * checks the license and runs validation, and only then stores the model. Because both checks come
 * before Add, nothing is stored when either one throws. After storing, it builds the response
 * resource and publishes two events. One is a domain event through the broker. The other goes
 * through the mediator and carries the id of the current principal.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.DeploymentTargets.Mapping;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings;
using DeploymentTargetMappings = Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    /// <summary>
    /// Command handler whose injected collaborators are each used once per Handle call, in a fixed
    /// order.
    /// </summary>
    public class CreateDeploymentTargetCommandHandler :
        IHandleCommand<CreateDeploymentTargetCommand, CreateDeploymentTargetResponse>
    {
        private readonly MapFromCreateDeploymentTargetCommandToDeploymentTarget commandToDeploymentTargetMapper;
        private readonly DeploymentTargetMappings.ICreateMachineResourceFromDeploymentTarget machineResourceCreator;
        private readonly IDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly ILicenseChecker licenseChecker;
        private readonly IMediator mediator;
        private readonly IDomainEventBroker domainEventBroker;
        private readonly DeploymentTargetValidator deploymentTargetValidator;

        public CreateDeploymentTargetCommandHandler(MapFromCreateDeploymentTargetCommandToDeploymentTarget commandToDeploymentTargetMapper,
            DeploymentTargetMappings.ICreateMachineResourceFromDeploymentTarget machineResourceCreator,
            IDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
            ILicenseChecker licenseChecker,
            IMediator mediator,
            IDomainEventBroker domainEventBroker,
            DeploymentTargetValidator deploymentTargetValidator)
        {
            this.commandToDeploymentTargetMapper = commandToDeploymentTargetMapper;
            this.machineResourceCreator = machineResourceCreator;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.licenseChecker = licenseChecker;
            this.mediator = mediator;
            this.domainEventBroker = domainEventBroker;
            this.deploymentTargetValidator = deploymentTargetValidator;
        }

        public async Task<CreateDeploymentTargetResponse> Handle(CreateDeploymentTargetCommand command, CancellationToken cancellationToken)
        {
            // The id is allocated before mapping because the mapper needs the machine id to build
            // the model.
            var id = await deploymentTargetDocumentStore.AllocateId(cancellationToken);

            var deploymentTarget = await commandToDeploymentTargetMapper.Map(command, id.ToMachineId(), cancellationToken);

            // Asks whether exactly one more machine of this endpoint's target type fits the
            // license, so the type comes from the mapped endpoint rather than the raw command.
            if (!licenseChecker.CanSafelyAddMachines(deploymentTarget.Endpoint.DeploymentTargetType, 1))
            {
                throw new DomainException("You cannot create another target. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
            }

            // Validation runs on the mapped model, after the license check, so a license failure
            // is reported before any validation error.
            await deploymentTargetValidator.Validate(deploymentTarget, cancellationToken);

            await deploymentTargetDocumentStore.Add(deploymentTarget, cancellationToken);
            // The resource is built from the same in-memory model that was just stored, not read
            // back from the store.
            var createdMachine = await machineResourceCreator.Create(deploymentTarget, cancellationToken);

            // Events are raised only after the target is stored and the resource is built, so
            // subscribers run against a target that already exists.
            await RaiseEvents(deploymentTarget, cancellationToken);

            return new CreateDeploymentTargetResponse(createdMachine);
        }

        /// <summary>
        /// Publishes a MachineAdded domain event first, then a created event naming this single
        /// target and the acting user.
        /// </summary>
        private async Task RaiseEvents(Model.Machines.DeploymentTargets.DeploymentTarget deploymentTarget, CancellationToken cancellationToken)
        {
            var evnt = new SomethingHappenedToAMachineDomainEvent(deploymentTarget, MachineEventType.MachineAdded);
            await domainEventBroker.Publish(evnt, cancellationToken);

            var queryExecutor = await deploymentTargetDocumentStore.GetQueryExecutorAsync(cancellationToken);
            // The acting user is taken from the principal on the store's query context, so it
            // reflects whoever is running this store session.
            var thisUserId = queryExecutor.QueryContext.Principal.Id.ToUserId();
            var machinesCreatedEvent = new DeploymentTargetsCreatedEvent(new[] { deploymentTarget.Id }, thisUserId);
            await mediator.Publish(machinesCreatedEvent, cancellationToken);
        }
    }
}
