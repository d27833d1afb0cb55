/*
 * Exposes who has taken responsibility for an interruption. ExecuteRegistered loads the
 * interruption by id and then dispatches on the HTTP method: HEAD and GET return the responsible
 * user, PUT and POST make the caller responsible, and anything else gets MethodNotAllowed. Taking
 * responsibility is allowed only while the interruption is pending; it records an event, updates
 * the document, commits, and returns the result through the same read path.
 */
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;
using ApiConstants = CalvaDor.Web.Api.ApiConstants;

namespace CalvaDor.Web.Api.Actions
{
    public class InterruptionResponsibilityResponder: CustomActionWithIdResponder<InterruptionResponsibilityResponder>
    {
        static readonly OctopusJsonRegistration<UserResource> userResponse = RegisterReturnedResponse<UserResource>(Nancy.HttpStatusCode.OK);
        static readonly StatusCodeRegistration notAllowedRegistration = RegisterResponse(Nancy.HttpStatusCode.MethodNotAllowed);
        static readonly BadRequestRegistration interruptionSubmittedError = RegisterBadRequest("This interruption has already been submitted, possibly by another user.");
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public InterruptionResponsibilityResponder(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        /// <summary>
        /// No action-level permission is demanded by this responder.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The interruption is loaded before dispatch, so it is looked up even for methods that
            // end in MethodNotAllowed.
            var document = transaction.LoadRequired<Interruption>(id);

            switch (Request.Method)
            {
                case ApiConstants.Methods.Head:
                case ApiConstants.Methods.Get:
                    return GetResponsibleUser(document);

                case ApiConstants.Methods.Put:
                case ApiConstants.Methods.Post:
                    return SetResponsibleUser(document);

                default:
                    return notAllowedRegistration.Response();
            }
        }

        IResponseProvider SetResponsibleUser(Interruption interruption)
        {
            // Once an interruption is no longer pending, taking responsibility fails with a bad
            // request; while it is pending, a later caller replaces any earlier responsible user.
            if (interruption.Status != InterruptionStatus.Pending)
            {
                return interruptionSubmittedError.Response();
            }

            interruption.ResponsibleUserId = OctopusPrincipal.Id;
            // The event is stored through the system runner before the update, and the commit
            // below covers both.
            eventStore.Store(
                transaction.AsSystemRunner(),
                Event.Build(EventCategory.TaskUpdated, spacePartition.GetSpaceId())
                    .Append("Took responsibility for interruption ").AppendReference(interruption.Title, interruption.Id)
                    .AlsoRelatesTo(interruption.RelatedDocumentIds),
                interruption);

            transaction.Update(interruption);
            transaction.Commit();

            // The response is built by re-reading the user just assigned, so it matches a later
            // GET.
            return GetResponsibleUser(interruption);
        }

        IResponseProvider GetResponsibleUser(Interruption interruption)
        {
            User user = null;
            // An empty or whitespace id skips the load, and a user that cannot be loaded is
            // treated the same way: both return OK with a null body.
            if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
            {
                user = transaction.Load<User>(interruption.ResponsibleUserId);
            }

            if (user != null)
            {
                return userResponse.ReturnOctopusJson(this, ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.ReadOnly));
            }

            return userResponse.ReturnOctopusJson(this, null);
        }
    }
}
