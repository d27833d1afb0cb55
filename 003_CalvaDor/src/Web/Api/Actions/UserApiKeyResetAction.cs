/*
 * Handles a request to regenerate the API key of the user named by the route id. The caller must
 * be an administrator or that same user. The new key is set on the loaded user, an audit event is
 * recorded only when the caller resets someone else's key, and a single SaveChanges call ends the
 * request.
 */
using System;
using Nancy;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Web.Api;
using Raven.Client;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Web;

namespace CalvaDor.Web.Api.Actions
{
    public class UserApiKeyResetAction : CustomActionResponder<UserApiKeyResetAction>
    {
        readonly IDocumentSession session;
        readonly IEventStore eventStore;

        public UserApiKeyResetAction(IDocumentSession session, IEventStore eventStore)
        {
            this.session = session;
            this.eventStore = eventStore;
        }

        protected override Response Execute()
        {
            var id = (string) Parameters.id;
            
            if (string.IsNullOrWhiteSpace(id))
                return ErrorResponse.BadRequest("No ID was provided.");

            var isAdmin = OctopusPrincipal.IsOctopusAdministrator();
            // The comparison ignores case, so an id that differs only in letter case still counts
            // as the caller's own.
            var isOwn = id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase);
            
            if (!isAdmin && !isOwn)
                return ErrorResponse.Unauthorized("Only administrators and users themselves can reset their API key.");
                
            var user = session.LoadRequired<User>(id);
            
            user.GenerateNewApiKey();

            if (!isOwn)
            {
                // The event store is passed the same session that SaveChanges commits below,
                // before the save runs.
                eventStore.Store(session, 
                    Event.Build(EventCategory.UserDataModification).Append("API key for ").AppendReference(user.Username, user.Id).Append(" was regenerated."),
                    user, OctopusPrincipal);
            }
            
            session.SaveChanges();

            return new Response();
        }
    }
}
