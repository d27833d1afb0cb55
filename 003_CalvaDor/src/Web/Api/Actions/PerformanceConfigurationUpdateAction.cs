/*
 * Updates the performance configuration. The request body is bound and validated, applied onto the
 * loaded "performance" document, recorded as a Modified event, saved and committed, and then
 * echoed back as JSON. Each failed check returns its registered 400 response before anything is
 * loaded or written.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class PerformanceConfigurationUpdateAction : CustomActionResponder<PerformanceConfigurationUpdateAction>
    {
        private readonly IRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public PerformanceConfigurationUpdateAction(IRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }
        private static readonly OctopusJsonRegistration<PerformanceConfigurationResource> ResultRegistration = RegisterReturnedResponse<PerformanceConfigurationResource>(HttpStatusCode.OK);
        private static readonly BadRequestRegistration NoRequestBody = RegisterBadRequest("No request body was supplied.");
        private static readonly BadRequestRegistration InvalidModelRegistration = RegisterBadRequest("Model is invalid.");

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            var resource = BindAndValidate<PerformanceConfigurationResource>();
            // A missing body is checked before model validity, so an empty request gets the "No
            // request body" message rather than "Model is invalid".
            if (resource.None()) return NoRequestBody.Response();
            var requestBody = resource.Value;

            if (!ModelValidationResult.IsValid) return InvalidModelRegistration.Response();

            var config = transaction.LoadRequired<PerformanceConfiguration>("performance");
            // Changes the loaded document in place, and that same object is then attached to the
            // event, saved and converted for the response.
            requestBody.ApplyToExisting(config);

            // The event, the update and the commit all go through one transaction, and Commit runs
            // last, so the event and the changed configuration are committed together.
            eventStore.Store(transaction, Event.Build(EventCategory.Modified, spacePartition.GetSpaceId<Event>()).Append("Performance configuration was changed."), config);
            transaction.Update(config);
            transaction.Commit();

            return ResultRegistration.ReturnOctopusJson(this, config.ConvertTo<PerformanceConfigurationResource>());
        }

    }
}
