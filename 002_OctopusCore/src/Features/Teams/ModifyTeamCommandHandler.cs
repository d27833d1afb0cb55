/*
 * Applies a ModifyTeamCommand to a stored team while holding a named cluster-wide mutex. The
 * handler loads the team and updates its name, slug and description. It then branches on the
 * subtype: a ConfigurableTeam takes new members, after a check that those users exist, and new
 * external groups, while the EveryoneTeam refuses any change to its external groups. The model is
 * validated, saved and announced through a TeamModifiedDomainEvent. Members in the response come
 * from the team itself, or, for the Everyone team, from every user id in the user store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Mapping.Mappings.TeamMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using Serilog;

namespace Octopus.Core.Features.Teams
{
    class ModifyTeamCommandHandler : IHandleCommand<ModifyTeamCommand, ModifyTeamResponse>
    {
        readonly IDocumentStore<Team, string> teamDocumentStore;
        readonly IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore;
        readonly IDomainEventBroker domainEventBroker;
        readonly ILogger logger;
        /// <summary>
        /// This is the injected collection that takes ownership of the mutex lease acquired in
        /// Handle.
        /// </summary>
        readonly DisposableCollection disposables;
        readonly INonThrottledClusterWideMutex mutex;
        readonly IValidator<Team> teamValidator;
        readonly IIdExistenceChecker existenceChecker;
        readonly ISlugProvider<Team, string> slugProvider;

        public ModifyTeamCommandHandler(IDocumentStore<Team, string> teamDocumentStore,
            IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore,
            IDomainEventBroker domainEventBroker,
            ILogger logger,
            DisposableCollection disposables,
            INonThrottledClusterWideMutex mutex,
            IValidator<Team> teamValidator,
            IIdExistenceChecker existenceChecker,
            ISlugProvider<Team, string> slugProvider)
        {
            this.teamDocumentStore = teamDocumentStore;
            this.userDocumentStore = userDocumentStore;
            this.domainEventBroker = domainEventBroker;
            this.logger = logger;
            this.disposables = disposables;
            this.mutex = mutex;
            this.teamValidator = teamValidator;
            this.existenceChecker = existenceChecker;
            this.slugProvider = slugProvider;
        }

        public async Task<ModifyTeamResponse> Handle(ModifyTeamCommand command, CancellationToken cancellationToken)
        {
            // The lease is handed to the disposables collection rather than a using block, so it
            // is released when that collection is disposed, not when Handle returns. Any other
            // caller acquiring the same name waits until then.
            disposables.Add(await mutex.Acquire("UserAndTeamCreationAndModification", cancellationToken));
            var model = await teamDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            model.ChangeName(command.Name);
            // With a null or empty slug, the provider supplies the team's existing slug or a new
            // one, scoped to the team's space. Otherwise the command's slug is used verbatim.
            model.ChangeSlug(
                string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.GetExistingOrNewSlug(model, SlugScoping.ForSpace<Team>(model.SpaceId), cancellationToken)
                : command.Slug!);
            model.ChangeDescription(command.Description);

            if (model is ConfigurableTeam modelAsTeam)
            {
                // The user ids are checked before ChangeMembers, so an unknown user stops the
                // handler before anything is saved or published.
                ChangeMembersQueries.EnsureUsersExist(existenceChecker, command.MemberUserIds, nameof(command.MemberUserIds), model.SpaceId);
                modelAsTeam.ChangeMembers(command.MemberUserIds);
                modelAsTeam.ChangeExternalSecurityGroups(command.ExternalSecurityGroups);
            }
            else if (model is EveryoneTeam)
            {
                // Group ids are compared case-insensitively as sets, so order and duplicates are
                // ignored. For example, a stored {"Admins"} against an incoming ["admins",
                // "ADMINS"] is equal and passes. An incoming empty list against a stored
                // {"Admins"} throws.
                var external = new HashSet<string>(model.TeamExternalSecurityGroups.Select(s => s.GroupId), StringComparer.OrdinalIgnoreCase);
                var incoming = new HashSet<string>(command.ExternalSecurityGroups.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);

                if (!external.SetEquals(incoming))
                {
                    throw new DomainException("External security groups of the Everyone team cannot be changed.");
                }
            }

            // Validation runs after every change and before Update, so an invalid team is never
            // written and no event is published for it.
            var result = await teamValidator.ValidateAsync(model, cancellationToken);
            if (!result.IsValid) throw new DomainValidationException(result);

            await teamDocumentStore.Update(model, cancellationToken);

            // The event is published only after Update has completed.
            await domainEventBroker.Publish(new TeamModifiedDomainEvent(model), cancellationToken);

            switch (model)
            {
                case ConfigurableTeam teamAsConfigurable:
                    return new ModifyTeamResponse(teamAsConfigurable.ToTeamResource(teamAsConfigurable.TeamMembers.Select(tm => tm.UserId).ToReferenceCollection()));
                case EveryoneTeam:
                    // The Everyone team's response lists every user id in the store, with no space
                    // filter applied.
                    var users = await userDocumentStore.Query().Select(u => u.Id).ToListAsync(cancellationToken);
                    return new ModifyTeamResponse(model.ToTeamResource(users.ToReferenceCollection()));
            }
            // This is reached only for a Team subtype that is neither ConfigurableTeam nor
            // EveryoneTeam, after that team has already been saved and its event published.
            throw new InvalidOperationException($"Unrecognised {typeof(Team)} subtype {model.GetType()}");
        }
    }
}
