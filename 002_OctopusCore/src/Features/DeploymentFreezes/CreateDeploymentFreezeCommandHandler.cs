/*
 * Creates a deployment freeze from a command and returns it as a response. An ownerless (global)
 * freeze first passes a feature check. The handler then allocates an id, builds the freeze with
 * its optional description, and checks its period against the clock only when there is no
 * recurring schedule. It validates scopes and stores the freeze. For recurring freezes it also
 * computes schedule occurrences for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using Octopus.Time;

namespace Octopus.Core.Features.DeploymentFreezes;

public class CreateDeploymentFreezeCommandHandler
    : IHandleCommand<CreateDeploymentFreezeCommand, CreateDeploymentFreezeResponse>
{
    readonly IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
    readonly IDeploymentFreezeValidator deploymentFreezeValidator;
    readonly IClock clock;
    readonly GlobalDeploymentFreezesFeatureChecker globalDeploymentFreezesFeatureChecker;

    public CreateDeploymentFreezeCommandHandler(
        IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
        IDeploymentFreezeValidator deploymentFreezeValidator,
        IClock clock,
        GlobalDeploymentFreezesFeatureChecker globalDeploymentFreezesFeatureChecker)
    {
        this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
        this.deploymentFreezeValidator = deploymentFreezeValidator;
        this.clock = clock;
        this.globalDeploymentFreezesFeatureChecker = globalDeploymentFreezesFeatureChecker;
    }

    public async Task<CreateDeploymentFreezeResponse> Handle(CreateDeploymentFreezeCommand command,
        CancellationToken cancellationToken)
    {
        // only Global freezes are gated by the feature toggle, so we need to check if the freeze is tenant or project scoped before throwing
        if (command.OwnerId is null)
        {
            // Runs only when OwnerId is null, so freezes with an owner skip this check entirely.
            globalDeploymentFreezesFeatureChecker.CheckGlobalDeploymentFreezes();
        }
        // The id is allocated before the freeze is built, because the DeploymentFreeze constructor
        // takes it as its first argument.
        var id = await deploymentFreezeDocumentStore.AllocateId(cancellationToken);
        var freeze = new DeploymentFreeze(
            id,
            command.Name,
            command.Start,
            command.End,
            command.ProjectEnvironmentScope,
            command.TenantProjectEnvironmentScope,
            command.RecurringSchedule?.ToRecurringSchedule(periodHasChanged: true),
            command.OwnerId);

        if (command.Description is not null)
        {
            freeze.ChangeDescription(command.Description);
        }

        // Only one-off freezes have their start and end checked against the clock; recurring
        // freezes skip this step.
        if (command.RecurringSchedule is null)
        {
            freeze.ValidatePeriod(this.clock);
        }

        // Scope validation runs after the description is applied and before Add, on the fully
        // built freeze.
        deploymentFreezeValidator.ValidateScopes(freeze);

        await deploymentFreezeDocumentStore.Add(freeze, cancellationToken);
        
        // Current schedule dates are used when they are not null, otherwise upcoming dates. A
        // non-recurring freeze leaves occurrences null, and each call reads the clock separately.
        var occurrences = freeze.RecurringSchedule?.GetCurrentScheduleDates(this.clock.GetUtcTime(), freeze.StartDate, freeze.EndDate) 
            ?? freeze.RecurringSchedule?.GetUpcomingScheduleDates(this.clock.GetUtcTime(), freeze.StartDate, freeze.EndDate);
        
        // The response is read back from the built freeze rather than the command, so it carries
        // the allocated id and the applied description.
        return new CreateDeploymentFreezeResponse(
            freeze.Id,
            freeze.Name,
            freeze.StartDate,
            freeze.EndDate,
            freeze.ProjectEnvironmentScope,
            freeze.TenantProjectEnvironmentScope,
            freeze.RecurringSchedule?.ToRecurringScheduleResource(occurrences),
            freeze.OwnerId,
            freeze.Description);
    }
}
