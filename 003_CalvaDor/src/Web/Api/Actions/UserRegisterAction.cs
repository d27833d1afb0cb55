/*
 * Registers a new user account from an invitation code. Execute binds the request and returns
 * early if the password, invitation, username or email fails its check. In the injected
 * transaction it inserts the user, records audit events, adds the user to the Everyone team and to
 * the invitation's teams, and marks the invitation used. After one commit it signs the user in
 * with auth cookies and returns the new user resource.
 */
using System;
using Nevermore;
using Nancy;
using Nancy.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Diagnostics;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using Octopus.Shared.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Web.Api.Actions
{
    public class UserRegisterAction : CustomActionResponder<UserRegisterAction>
    {
        readonly IRelationalTransaction transaction;
        readonly IAuthCookieService authCookieService;
        readonly IClock clock;
        readonly ILog log = Log.Octopus();

        public UserRegisterAction(IRelationalTransaction transaction, IAuthCookieService authCookieService, IClock clock)
        {
            this.transaction = transaction;
            this.authCookieService = authCookieService;
            this.clock = clock;
        }

        protected override Response Execute()
        {
            var usernameResource = BindAndValidate<RegisterCommand>();

            if (!ModelValidationResult.IsValid)
            {
                return ErrorResponse.BadRequest(ModelValidationResult);
            }

            if (string.IsNullOrWhiteSpace(usernameResource.Password))
            {
                return ErrorResponse.BadRequest("A password must be supplied when registering");
            }

            // Stays null when no code is given, and the check below turns that into an error, so
            // registration without an invitation is refused.
            Invitation invitation = null;

            if (!string.IsNullOrWhiteSpace(usernameResource.InvitationCode))
            {
                string failureMessage;
                // The format is checked before any database query, and a malformed code is
                // rejected with the validator's message appended.
                if (!Invitation.ValidateInviteCodeFormat(usernameResource.InvitationCode, out failureMessage))
                {
                    return ErrorResponse.BadRequest("Sorry, the code that you provided does not look like a valid invitation code. " + failureMessage);
                }
                var invitationCodeIsInvalid = false;
                invitation = transaction.Query<Invitation>()
                    .Where("[InvitationCode] = @inviteCode")
                    .Parameter("inviteCode", usernameResource.InvitationCode)
                    .First();
                // Each of the three rejections (not found, expired at the current UTC time,
                // already used) logs its own reason, but all return the same general message to
                // the caller.
                if (invitation == null)
                {
                    log.Info($"Invitation code {usernameResource.InvitationCode} was not found");
                    invitationCodeIsInvalid = true;
                }
                else if (invitation.HasExpired(clock.GetUtcTime()))
                {
                    log.Info($"Invitation code {usernameResource.InvitationCode} has expired as of {clock.GetUtcTime()}");
                    invitationCodeIsInvalid = true;
                }
                else if (invitation.InvitedUserId != null)
                {
                    log.Info($"Invitation code {usernameResource.InvitationCode} was already used to create user {invitation.InvitedUserId}");
                    invitationCodeIsInvalid = true;
                }

                if (invitationCodeIsInvalid)
                {
                    return ErrorResponse.BadRequest("The invitation code that you provided could not be found or has expired. Please request a new invitation code from your Octopus Administrator.");
                }
            }
            if (invitation == null)
            {
                return ErrorResponse.BadRequest("Sorry, you will need to provide an invitation code in order to register. Please request an invitation code from your Octopus Administrator.");
            }

            // Username and email uniqueness are checked only after the invitation has been
            // accepted.
            if (transaction.IsExistingUsername(usernameResource.Username))
            {
                return ErrorResponse.BadRequest("This username has already been taken by someone else. Please use a different username.");
            }

            if (!transaction.IsEmailAddressEmptyOrUnique(usernameResource.EmailAddress))
            {
                return ErrorResponse.BadRequest("Your email address is not available.");
            }

            var user = ResourceMapper.ApplyToNew<User>(usernameResource);
            user.SetPassword(usernameResource.Password);

            transaction.Insert(user);

            // Setting InvitedUserId marks the invitation used. With the Update further down, a
            // later registration with the same code fails the InvitedUserId check above.
            invitation.InvitedUserId = user.Id;

            var eventBuilder = Event.Build(EventCategory.Created)
                .Append("User ")
                .AppendReference(user.Username, user.Id)
                .Append(" has registered")
                .By(user.Username, user.Id);

            if (!string.IsNullOrWhiteSpace(usernameResource.InvitationCode))
            {
                eventBuilder.Append(" using invite code " + usernameResource.InvitationCode);
            }

            transaction.Insert(eventBuilder
                .Build());

            // Every registered user joins the Everyone team first, then each team listed on the
            // invitation; each addition records its own Modified event.
            AddUserToTeam(Team.EveryoneTeamId, user);
            foreach (var teamId in invitation.AddToTeamIds)
                AddUserToTeam(teamId, user);

            transaction.Update(invitation);

            // The user insert, the invitation update, the team updates and all events are
            // committed together by this one call.
            transaction.Commit();

            // The auth cookies let the new user start signed in. The response starts as 200, but
            // WithStatusCode then sets 201 Created. Location points to the user's Self link, and
            // Expires is one year ahead in RFC1123 ("R") format.
            var cookies = authCookieService.CreateAuthCookies(Request, user.IdentificationToken);
            var resource = ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.Full);
            return Response.AsOctopusJson(resource, HttpStatusCode.OK)
                .WithCookies(cookies)
                .WithHeader("Location", Context.ToFullPath(resource.Link("Self")))
                .WithStatusCode(HttpStatusCode.Created)
                .WithHeader("Expires", DateTime.UtcNow.AddYears(1).ToString("R", System.Globalization.DateTimeFormatInfo.InvariantInfo));
        }

        /// <summary>
        /// Loads the team by id, appends the user's id to its members and saves it, then inserts an
        /// event attributed to the new user.
        /// </summary>
        void AddUserToTeam(string groupId, User user)
        {
            var group = transaction.Load<Team>(groupId);
            group.MemberUserIds.Add(user.Id);
            transaction.Update(group);
            transaction.Insert(Event
                .Build(EventCategory.Modified)
                .Append("User ")
                .AppendReference(user.Username, user.Id)
                .Append(" was added to the team ")
                .AppendReference(group.Name, group.Id)
                .By(user.Username, user.Id)
                .Build());
        }
    }
}
