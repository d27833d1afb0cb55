/*
 * Replaces the stored maintenance configuration with values from the request body and returns the
 * saved result. The body is bound and validated first, so a missing body or an invalid model is
 * rejected before any storage access. Inside one transaction the singleton configuration is
 * loaded, updated from the resource, recorded as a General audit event for the current space, then
 * written and committed.
 */
using Nancy;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;

namespace CalvaDor.Web.Api.Actions
{
    public class MaintenanceConfigurationUpdateAction : CustomActionResponder<MaintenanceConfigurationUpdateAction>
    {
        protected override Permission ActionLevelPermission => Permission.AdministerSystem;
        
        static readonly BadRequestRegistration missingBodyRegistration = RegisterBadRequest("No request body was supplied.");

        static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");

        static readonly OctopusJsonRegistration<MaintenanceConfigurationResource> resourceResponse = RegisterReturnedResponse<MaintenanceConfigurationResource>(HttpStatusCode.OK);

        private readonly IOctopusRelationalStore store;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public MaintenanceConfigurationUpdateAction(
            IOctopusRelationalStore store,
            IEventStore eventStore,
            ISpacePartition spacePartition
        )
        {
            this.store = store;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var resource = this.BindAndValidate<MaintenanceConfigurationResource>();
            // An empty bind result means there was no body. It is checked before model validation
            // so that it gets its own message.
            if (resource.None()) return missingBodyRegistration.Response();
            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            MaintenanceConfiguration model;

            using (var transaction = store.BeginTransaction(nameof(MaintenanceConfigurationUpdateAction)))
            {
                model =
                    transaction.LoadRequired<MaintenanceConfiguration>(
                        MaintenanceConfiguration.SingletonId);
                // The request values are written onto the loaded model, so the event and the
                // update below both carry the new values.
                resource.Value.ApplyToExisting(model);

                // The event is stored with the model as its document before Update and Commit. If
                // anything throws first, the using block ends without Commit.
                eventStore.Store(
                    transaction.AsSystemRunner(),
                    Event.Build(EventCategory.General, spacePartition.GetSpaceId())
                        .Append("Maintenance Configuration was changed.")
                    , model
                );

                transaction.Update(model);

                transaction.Commit();
            }

            // model is declared outside the using block so it can be converted after the
            // transaction has been disposed.
            return resourceResponse.ReturnOctopusJson(this, model.ConvertTo<MaintenanceConfigurationResource>());
        }
    }
}
