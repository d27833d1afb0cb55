/*
 * Registers a new user from an invitation code without needing a prior login. Inside one
 * transaction it binds and validates the RegisterCommand, finds the invitation across all space
 * partitions and checks the password, username and email. It then narrows the query scope to the
 * invitation's space plus system, and creates the user. Next it adds the user to the invited teams
 * and Everyone, and marks the invitation used. After the commit it returns the new user with 201
 * Created, auth cookies, a Location header and no-cache headers, so the caller is signed in at
 * once. Each failure before the commit returns a 400 with a message.
 */
using System;
using System.Linq;
using Nancy;
using Nancy.Cookies;
using Nancy.Extensions;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Mappers;
using Octopus.Core.Spaces;
using Octopus.Data;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using Octopus.Shared.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserRegisterAction : CustomActionResponder<UserRegisterAction>
    {
        private readonly IOctopusRelationalStore store;
        private readonly IAuthCookieService authCookieService;
        private readonly IClock clock;
        private readonly ILog log = Octopus.Shared.Diagnostics.Log.Octopus();
        private readonly IEventStore eventStore;

        public UserRegisterAction(IOctopusRelationalStore store, IAuthCookieService authCookieService, IClock clock, IEventStore eventStore)
        {
            this.authCookieService = authCookieService;
            this.clock = clock;
            this.eventStore = eventStore;
            this.store = store;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            // A missing body is reported before model validation. Model.Value is only read once
            // the body is known to be present.
            var model = BindAndValidate<RegisterCommand>();
            if (model.None())
            {
                return ErrorResponse.BadRequest("No request body was supplied.");
            }

            var command = model.Value;
            if (!ModelValidationResult.IsValid)
            {
                return ErrorResponse.BadRequest(ModelValidationResult);
            }

            // The whole registration, including events, shares this one transaction. Nothing is
            // stored unless the Commit below is reached.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, nameof(UserRegisterAction)))
            {
                var systemTransaction = transaction.AsSystemRunner();
                Invitation invitation;
                try
                {
                    // The invitation's space is unknown until it is found, so the lookup spans all
                    // partitions. Every exception thrown inside GetValidInvitation becomes a 400
                    // that carries its message.
                    invitation = GetValidInvitation(command, systemTransaction.ForSpaceContext(SpacePartitionsDefinition.AllPartitions()));
                }
                catch (Exception e)
                {
                    return ErrorResponse.BadRequest(e.Message);
                }
                
                // Runs after the invitation check, so an invalid code is reported before username
                // or email conflicts.
                var securityValidationError = GetSecureValidationError(command, systemTransaction);
                if(securityValidationError != null)
                    return ErrorResponse.BadRequest(securityValidationError);

                // An invitation with no SpaceId limits writes to the system partition. One with a
                // SpaceId allows that space plus system, which lets space-scoped teams be loaded
                // and updated.
                var queryExecutor = systemTransaction.ForSpaceContext(invitation.SpaceId == null ? SpacePartitionsDefinition.SystemOnly() : SpacePartitionsDefinition.SpecificSpaceAndSystem(invitation.SpaceId));
                // The order matters. CreateUser inserts the user and gives it an Id, which
                // AddUserToTeams and UpdateInvitation both store.
                var user = CreateUser(command, queryExecutor);
                AddUserToTeams(invitation, user, queryExecutor);
                UpdateInvitation(invitation, user, queryExecutor);
                transaction.Commit();
                var userResource = ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.OnlyInclude);
                // The cookies come from the new user's IdentificationToken. Location is the full
                // path of the resource's Self link.
                return Response
                    .AsOctopusJson(userResource)
                    .WithCookies(BakeCookies(user))
                    .WithHeader("Location", Context.ToFullPath(userResource.Link("Self")))
                    .WithStatusCode(HttpStatusCode.Created)
                    .WithHeader("Cache-Control", "no-cache, no-store");
            }
        }

        /// <summary>
        /// Returns the first failing check's message, or null when the password is present, the
        /// username is free and the email is empty or unused. The lookups run with all permissions,
        /// so they see every user.
        /// </summary>
        private string GetSecureValidationError(RegisterCommand model, IOctopusQueryExecutor queryExecutor)
        {
            if (string.IsNullOrWhiteSpace(model.Password))
            {
                return "A password must be supplied when registering";
            }

            if (queryExecutor.AsUserWithAllPermissions().IsExistingUsername(model.Username))
            {
                return "This username has already been taken by someone else. Please use a different username.";
            }
            
            if (!queryExecutor.AsUserWithAllPermissions().IsEmailAddressEmptyOrUnique(model.EmailAddress))
            {
                return "Your email address is not available.";
            }

            return null;
        }

        /// <summary>
        ///  Gets an invitation using the specified InvitationCode.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if the Invitation does not exist, has already expired, was already used or has invalid formatting.</exception>
        private Invitation GetValidInvitation(RegisterCommand model, IOctopusQueryExecutor allPartitionsQueryExecutor)
        {
            // A missing, expired or used code all raise this same message, so the response doesn't
            // say which case applied. The log records which one it was.
            void ThrowInvalidInviteCodeException()
            {
                throw new Exception("The invitation code that you provided could not be found or has expired. Please request a new invitation code from your Octopus Administrator.");
            }
                
            // The format is checked before the database is queried, so malformed codes never reach
            // the query.
            if (string.IsNullOrWhiteSpace(model.InvitationCode))
                throw new Exception("Sorry, you will need to provide an invitation code in order to register. Please request an invitation code from your Octopus Administrator.");
            
            if (!Invitation.ValidateInviteCodeFormat(model.InvitationCode, out var message))
                throw new Exception("Sorry, the code that you provided does not look like a valid invitation code. " + message);

            // The query matches on an exact, parameterized InvitationCode value. The null check
            // below handles the case where no row is found.
            var invitation = allPartitionsQueryExecutor.Query<Invitation>().Where("[InvitationCode] = @inviteCode").Parameter("inviteCode", model.InvitationCode).First();
            if (invitation == null)
            {
                log.Info("Invitation code " + model.InvitationCode + " was not found");
                ThrowInvalidInviteCodeException();
            }

            // Expiry is judged against the injected clock's current UTC time.
            if (invitation != null && invitation.HasExpired(clock.GetUtcTime()))
            {
                log.Info($"Invitation code {model.InvitationCode} has expired as of {clock.GetUtcTime()}");
                ThrowInvalidInviteCodeException();
            }

            // A non-null InvitedUserId means UpdateInvitation has already run for this code, so
            // each code registers at most one user.
            if (invitation != null && invitation.InvitedUserId != null)
            {
                log.Info("Invitation code " + model.InvitationCode + " was already used to create user " + invitation.InvitedUserId);
                ThrowInvalidInviteCodeException();
            }

            return invitation;
        }

        /// <summary>
        /// The cookies use the default SessionExpiry. The secure flag follows whether the request
        /// URL is secure, so HTTPS requests get secure cookies.
        /// </summary>
        private INancyCookie[] BakeCookies(User user)
        {
            return authCookieService.CreateAuthCookies(user.IdentificationToken, default(SessionExpiry), Request.Url.IsSecure).Select(cookieOption => cookieOption.ConvertToNancyCookie()).ToArray();
        }


        /// <summary>
        /// Setting InvitedUserId is what makes a later registration with the same code fail the
        /// already-used check.
        /// </summary>
        static void UpdateInvitation(Invitation invitation, User user, IOctopusQueryExecutor specificSpaceAndSystemTransaction)
        {
            invitation.InvitedUserId = user.Id;
            specificSpaceAndSystemTransaction.Update(invitation);
        }

        /// <summary>
        /// Everyone is always appended after the invitation's own team ids, so every registered
        /// user joins it.
        /// </summary>
        void AddUserToTeams(Invitation invitation, User user, IOctopusQueryExecutor specificSpaceAndSystemTransaction)
        {
            var teamsToJoin = invitation.AddToTeamIds.Concat(new[] { Team.EveryoneTeamId });
            foreach (var teamId in teamsToJoin)
            {
                AddUserToTeam(teamId, user, specificSpaceAndSystemTransaction);
            }
        }

        /// <summary>
        /// The command's fields are mapped onto a new User, and SetPassword is applied before the
        /// insert. The Created event has a null space id and names the invite code used.
        /// </summary>
        User CreateUser(RegisterCommand registerCommand, IOctopusQueryExecutor specificSpaceAndSystemQueryExecutor)
        {
            var user = ResourceMapper.ApplyToNew<User>(registerCommand);
            user.SetPassword(registerCommand.Password);
            specificSpaceAndSystemQueryExecutor.Insert(user);
            var eventBuilder = Event.Build(EventCategory.Created, null).Append("User ").AppendReference(user.Username, user.Id)
                .Append(" has registered").Append(" using invite code " + registerCommand.InvitationCode);
            eventStore.Store(specificSpaceAndSystemQueryExecutor, eventBuilder.Build());

            return user;
        }

        /// <summary>
        /// Load, append the member id, then Update. The Modified event takes the team's SpaceId, so
        /// it is recorded in the same space as the team.
        /// </summary>
        void AddUserToTeam(string groupId, User user, IOctopusQueryExecutor specificSpaceAndSystemQueryExecutor)
        {
            //we should always be able to find the team in the correct partition.
            var group = specificSpaceAndSystemQueryExecutor.Load<Team>(groupId);
            group.MemberUserIds.Add(user.Id);
            specificSpaceAndSystemQueryExecutor.Update(group);
            var eventBuilder = Event.Build(EventCategory.Modified, group.SpaceId).Append("User ")
                .AppendReference(user.Username, user.Id).Append(" was added to the team ").AppendReference(@group.Name, group.Id);
            var e = eventBuilder.Build();
            eventStore.Store(specificSpaceAndSystemQueryExecutor, e);
        }
    }
}
