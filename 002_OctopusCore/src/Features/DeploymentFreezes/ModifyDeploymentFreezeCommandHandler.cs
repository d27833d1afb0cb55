/*
 * Applies an edit to a stored deployment freeze. It loads the freeze, notes whether its period is
 * changing, and applies the new name, period, optional description, scopes and recurring schedule.
 * It validates the result, saves it, and returns a response with the schedule's current or next
 * occurrence. The order matters: the period change must be detected before the new dates overwrite
 * the old ones, and scope validation must run after the new scopes are set.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using DeploymentFreeze = Octopus.Core.Model.DeploymentFreezes.DeploymentFreeze;
using DeploymentFreezeId = CalvaDor.MessageContracts.Features.DeploymentFreeze.DeploymentFreezeId;

namespace Octopus.Core.Features.DeploymentFreezes;

public class ModifyDeploymentFreezeCommandHandler : IHandleCommand<ModifyDeploymentFreezeCommand, ModifyDeploymentFreezeResponse>
{
    readonly IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
    readonly IClock clock;
    readonly IDeploymentFreezeValidator deploymentFreezeValidator;

    public ModifyDeploymentFreezeCommandHandler(IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore, IDeploymentFreezeValidator deploymentFreezeValidator, IClock clock)
    {
        this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
        this.deploymentFreezeValidator = deploymentFreezeValidator;
        this.clock = clock;
    }

    public async Task<ModifyDeploymentFreezeResponse> Handle(ModifyDeploymentFreezeCommand command, CancellationToken cancellationToken)
    {
        // Loads the freeze being edited by the command's id.
        var existingDeploymentFreeze = await deploymentFreezeDocumentStore.GetAsync(command.Id, cancellationToken);
        
        // This must run before ChangePeriod, because afterwards the old dates are gone and the
        // comparison would always see no change.
        var hasPeriodChanged = existingDeploymentFreeze.HasPeriodChanged(command.Start, command.End);

        existingDeploymentFreeze.ChangeName(command.Name);
        existingDeploymentFreeze.ChangePeriod(command.Start, command.End);
        // A null description leaves the stored one as it is, so null cannot clear it.
        if (command.Description != null) existingDeploymentFreeze.ChangeDescription(command.Description);

        // Period validation against the clock runs only when the command has no recurring
        // schedule.
        if (command.RecurringSchedule == null)
        {
            existingDeploymentFreeze.ValidatePeriod(clock);
        }
            
        existingDeploymentFreeze.ChangeEnvironmentScopes(command.ProjectEnvironmentScope, command.TenantProjectEnvironmentScope);
        // Runs after ChangeEnvironmentScopes so the validator sees the new scopes. It also runs
        // before the document is saved.
        deploymentFreezeValidator.ValidateScopes(existingDeploymentFreeze);
        // Receives null when the command has no schedule. The earlier period-change flag is passed
        // into the mapping.
        existingDeploymentFreeze.ChangeRecurringSchedule(command.RecurringSchedule?.ToRecurringSchedule(hasPeriodChanged));

        // Saves the changes made above to the loaded document.
        await deploymentFreezeDocumentStore.Update(existingDeploymentFreeze, cancellationToken);

        // Uses the same current-then-next lookup as the query handler, based on the dates just
        // saved. It reads the clock separately for each call.
        var currentOrUpComingPeriod = existingDeploymentFreeze.RecurringSchedule?.GetCurrentScheduleDates(clock.GetUtcTime(), existingDeploymentFreeze.StartDate, existingDeploymentFreeze.EndDate) ?? 
                                      existingDeploymentFreeze.RecurringSchedule?.GetUpcomingScheduleDates(clock.GetUtcTime(), existingDeploymentFreeze.StartDate, existingDeploymentFreeze.EndDate);
        return new ModifyDeploymentFreezeResponse(existingDeploymentFreeze.Id,
                                                   existingDeploymentFreeze.Name,
                                                   existingDeploymentFreeze.StartDate,
                                                   existingDeploymentFreeze.EndDate,
                                                   existingDeploymentFreeze.ProjectEnvironmentScope,
                                                   existingDeploymentFreeze.TenantProjectEnvironmentScope,
                                                   existingDeploymentFreeze.RecurringSchedule?.ToRecurringScheduleResource(currentOrUpComingPeriod),
                                                  existingDeploymentFreeze.OwnerId,
                                                  existingDeploymentFreeze.Description);
    }
}
