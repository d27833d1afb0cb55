/*
 * Applies a partial update to an onboarding record that must belong to the calling principal: it
 * loads the record by the command's id and the principal's user id, changes only the dismissed
 * dates the command supplies, saves the record, and returns a resource mapped from the updated
 * record.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserOnboarding.Mapping;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserOnboarding;

public class ModifyCurrentUserOnboardingCommandHandler : IHandleCommand<ModifyCurrentUserOnboardingCommand, ModifyCurrentUserOnboardingResponse>
{
    readonly IDocumentStore<Model.Users.UserOnboarding, UserOnboardingId> userOnboardingDocumentStore;
    readonly IOctopusPrincipalInternal octopusPrincipal;
    readonly ICreateUserOnboardingResourceFromUserOnboarding resourceCreator;

    public ModifyCurrentUserOnboardingCommandHandler(IDocumentStore<Model.Users.UserOnboarding, UserOnboardingId> userOnboardingDocumentStore, ICreateUserOnboardingResourceFromUserOnboarding resourceCreator, IOctopusPrincipalInternal octopusPrincipal)
    {
        this.userOnboardingDocumentStore = userOnboardingDocumentStore;
        this.octopusPrincipal = octopusPrincipal;
        this.resourceCreator = resourceCreator;
    }

    public async Task<ModifyCurrentUserOnboardingResponse> Handle(ModifyCurrentUserOnboardingCommand command, CancellationToken cancellationToken)
    {
        // Filtering on both id and user id means a record that exists but belongs to someone else
        // fails with not-found, just like a missing one.
        var userOnboarding = await userOnboardingDocumentStore.GetForUser(command.Id, octopusPrincipal.Id.ToUserId(), cancellationToken);

        // A null date means leave that field unchanged, so a command with both dates null still
        // saves and returns the record as it was.
        if (command.WelcomeDialogDismissedDate.HasValue)
        {
            userOnboarding.ChangeWelcomeDialogDismissedDate(command.WelcomeDialogDismissedDate.Value);
        }

        if (command.TargetTagNewConceptCalloutDismissedDate.HasValue)
        {
            userOnboarding.ChangeTargetTagNewConceptCalloutDismissedDate(command.TargetTagNewConceptCalloutDismissedDate.Value);
        }

        // The save runs whether or not any field changed, and it happens before the resource is
        // built, so the response reflects the stored state.
        await userOnboardingDocumentStore.Update(userOnboarding, cancellationToken);

        return new ModifyCurrentUserOnboardingResponse(resourceCreator.Create(userOnboarding));
    }
}
