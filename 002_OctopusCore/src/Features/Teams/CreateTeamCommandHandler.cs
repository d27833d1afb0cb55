/*
 * Creates a team in a space from a command. It allocates an id, uses the given slug or derives
 * one, and builds a ConfigurableTeam. It then checks the listed member users, applies members and
 * external security groups, and validates the result. Only then is the team stored,
 * TeamCreatedEvent published and the stored state returned as a resource. Because the steps run in
 * this order, nothing is added or announced unless every check before the Add call has passed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.TeamMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Resources.Teams;
using Octopus.Core.Resources.Teams.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Teams
{
    public class CreateTeamCommandHandler :
        IHandleCommand<CreateTeamCommand, CreateTeamResponse>
    {
        readonly IDocumentStore<Team, string> teamDocumentStore;
        readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        readonly IMediator mediator;
        readonly IValidator<Team> teamValidator;
        readonly IdExistenceChecker existenceChecker;
        readonly ISlugProvider<Team, string> slugProvider;

        public CreateTeamCommandHandler(
            IDocumentStore<Team, string> teamDocumentStore,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore,
            IMediator mediator,
            IValidator<Team> teamValidator,
            IdExistenceChecker existenceChecker,
            ISlugProvider<Team, string> slugProvider
        )
        {
            this.teamDocumentStore = teamDocumentStore;
            this.userDocumentStore = userDocumentStore;
            this.mediator = mediator;
            this.teamValidator = teamValidator;
            this.existenceChecker = existenceChecker;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateTeamResponse> Handle(CreateTeamCommand command, CancellationToken cancellationToken)
        {
            // The store hands out the raw id, and ToTeamId turns it into the typed id the team is
            // built with.
            var rawId = await teamDocumentStore.AllocateId(cancellationToken);
            var id = rawId.ToTeamId();

            // A slug given in the command is used as it stands. A null or empty one is derived
            // from the name, scoped to the command's space through SlugScoping.ForSpace.
            var slug = !string.IsNullOrEmpty(command.Slug)
                ? command.Slug
                : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Team>(command.SpaceId), cancellationToken);

            // The description is trimmed and checked against the 10240 limit before it reaches the
            // team.
            var team = new ConfigurableTeam(command.SpaceId, id, command.Name, slug, command.Description.TrimAndVerifyLengthLessThan(10240));
            
            
            // The member ids are checked within the team's space before any membership is applied,
            // with MemberUserIds given as the parameter name.
            ChangeMembersQueries.EnsureUsersExist(existenceChecker, command.MemberUserIds, nameof(command.MemberUserIds), team.SpaceId);

            team.ChangeMembers(command.MemberUserIds);
            team.ChangeExternalSecurityGroups(command.ExternalSecurityGroups);
            // Validation runs on the fully populated team, so rules see the final members and
            // groups. A failed result is thrown as DomainValidationException, and the team is then
            // neither stored nor announced.
            var result = await teamValidator.ValidateAsync(team, cancellationToken);
            if (!result.IsValid)
                throw new DomainValidationException(result);
            
            await teamDocumentStore.Add(team, cancellationToken);

            // The event is published only after Add has returned, carrying the space and the team
            // id.
            await mediator.Publish(new TeamCreatedEvent(team.SpaceId, team.Id.ToTeamId()), cancellationToken);

            // Member references are taken from the team's own TeamMembers after ChangeMembers, not
            // from the command's list.
            return new CreateTeamResponse(team.ToTeamResource(team.TeamMembers.Select(tm => tm.UserId).ToReferenceCollection()));
        }
    }
}
