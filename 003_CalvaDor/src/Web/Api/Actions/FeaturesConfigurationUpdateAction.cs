/*
 * Updates the singleton features configuration from a request body. The body must be present and
 * valid, then its values are copied onto the stored record. A saved event is recorded, and the
 * record is updated and committed before the new state is returned as JSON. Bad-request,
 * invalid-model and result responses are registered statically so the framework knows every
 * outcome.
 */
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Features;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class FeaturesConfigurationUpdateAction : CustomActionResponder<FeaturesConfigurationUpdateAction>
    {
        readonly IEventStore eventStore;
        readonly IOctopusRelationalTransaction transaction;
        readonly ISpacePartition spacePartition;
        static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
        static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");

        static readonly OctopusJsonRegistration<FeaturesConfigurationResource> resultRegistration =
            RegisterReturnedResponse<FeaturesConfigurationResource>();

        public FeaturesConfigurationUpdateAction(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        /// <summary>
        /// Only callers with ConfigureServer may change server-wide features.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        protected override IResponseProvider ExecuteRegistered()
        {
            var body = BindAndValidate<FeaturesConfigurationResource>();
            // A missing body and an invalid model are checked separately and return different
            // registered responses. Nothing is loaded or changed in either case.
            if (body.None())
                return noRequestBody.Response();

            var requestResource = body.Value;
            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            var featuresConfiguration = transaction.LoadRequired<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);
            ApplyChanges(requestResource, featuresConfiguration);

            // The response is converted from the updated model, so it shows the values that were
            // saved rather than echoing the request.
            return resultRegistration.ReturnOctopusJson(this, ((object)featuresConfiguration).ConvertTo<FeaturesConfigurationResource>());
        }

        void ApplyChanges(FeaturesConfigurationResource resource, FeaturesConfiguration featuresConfiguration)
        {
            // ApplyToExisting copies the resource's values onto the loaded model before the event
            // is built and the update runs, so both see the new values.
            resource.ApplyToExisting(featuresConfiguration);

            // The event is stored through transaction.AsSystemRunner() and tagged with the space
            // ID for Event, with the updated configuration as its document.
            eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.Saved, spacePartition.GetSpaceId<Event>()).Append("Features configuration was changed."), featuresConfiguration);

            transaction.Update(featuresConfiguration);
            // Commit runs last, after both the event store call and the update.
            transaction.Commit();
        }
    }
}
