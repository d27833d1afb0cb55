/*
 * Updates a user's profile through the API. Execute takes the user id from the route and allows
 * only administrators or the user themselves. It validates the bound resource and checks email
 * uniqueness. It then maps the changes onto the stored user, optionally sets a password, audits
 * changes made to another user, and commits in the injected transaction.
 */
using System;
using Nevermore;
using Nancy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class UserUpdateAction : CustomActionResponder<UserUpdateAction>
    {
        readonly IRelationalTransaction transaction;
        readonly IEventStore eventStore;

        public UserUpdateAction(IRelationalTransaction transaction, IEventStore eventStore)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
        }

        protected override Response Execute()
        {
            string userId = (string)Parameters.id;
            if (string.IsNullOrWhiteSpace(userId))
            {
                return ErrorResponse.BadRequest("No ID was provided.");
            }

            // The route id is compared case-insensitively with the caller's id, so "Users-1" and
            // "users-1" count as the same user.
            var updatingAnotherUser = !userId.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase);
            if (!OctopusPrincipal.IsOctopusAdministrator() && updatingAnotherUser)
            {
                return ErrorResponse.Forbidden("Only administrators and users themselves can update user details.");
            }

            var usernameResource = BindAndValidate<UserResource>();

            if (!ModelValidationResult.IsValid)
            {
                return ErrorResponse.BadRequest(ModelValidationResult);
            }

            // Users cannot deactivate themselves; an administrator can still deactivate another
            // account.
            if (!usernameResource.IsActive && !updatingAnotherUser)
            {
                return ErrorResponse.BadRequest("You cannot deactivate your own account.");
            }

            // Uniqueness is checked against the route ID, which also selects the user loaded below.
            if (!transaction.IsEmailAddressEmptyOrUnique(usernameResource.EmailAddress, userId))
            {
                return ErrorResponse.BadRequest("Your email address is not available.");
            }

            var user = transaction.LoadRequired<User>(userId);

            ResourceMapper.ApplyToExisting(usernameResource, user);

            // A blank password leaves the existing one unchanged. A password for a service account
            // is refused, and returning here skips Commit, so the mapped changes are not saved.
            if (!string.IsNullOrWhiteSpace(usernameResource.Password))
            {
                if (user.IsService)
                {
                    return ErrorResponse.BadRequest("Passwords cannot be set for service user accounts.");
                }
                user.SetPassword(usernameResource.Password);
            }

            // An audit event is stored only when someone edits another user's profile, and it is
            // attributed to the acting principal; self-edits record none.
            if (updatingAnotherUser)
            {
                eventStore.Store(transaction, Event.Build(EventCategory.Modified)
                                       .AppendReference(user.Username, user.Id)
                                       .Append("'s profile was changed"), user, OctopusPrincipal);
            }

            transaction.Update(user);
            transaction.Commit();

            var resource = ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.Full);
            return Response.AsOctopusJson(resource, HttpStatusCode.OK);
        }
    }
}
