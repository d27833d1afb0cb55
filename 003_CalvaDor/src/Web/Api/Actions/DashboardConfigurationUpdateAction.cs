/*
 * Saves the calling user's dashboard configuration from a request body and returns the stored
 * result as JSON. The body is bound and validated first, and a missing body or invalid model ends
 * the request early. Inside one transaction, the existing configuration is loaded and overlaid
 * with the request values, then inserted or updated. A Saved event naming the user is recorded
 * before the commit.
 */
using System.Linq;
using Nancy;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DashboardConfigurationUpdateAction : CustomActionResponder<DashboardConfigurationUpdateAction>
    {
        readonly IOctopusRelationalStore store;
        readonly IEventStore eventStore;
        readonly ISpacePartition spacePartition;
        readonly LoadDashboardConfiguration dashboardConfiguration;

        public DashboardConfigurationUpdateAction(
            IOctopusRelationalStore store,
            IEventStore eventStore,
            ISpacePartition spacePartition,
            LoadDashboardConfiguration dashboardConfiguration)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.dashboardConfiguration = dashboardConfiguration;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var possibleResource = BindAndValidate<DashboardConfigurationResource>();

            // An absent body returns the registered bad-request response before validation is
            // checked.
            if (possibleResource.None())
                return noRequestBody.Response();

            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            DashboardConfiguration config;
            using (var transaction = store.BeginTransaction())
            {
                // The out value is used whether or not a row exists, and exists only chooses
                // insert or update, so the first save creates the record.
                var exists = dashboardConfiguration.TryLoad(OctopusPrincipal.Id, out config);

                ResourceMapper.ApplyToExisting(possibleResource.Value, config);

                if (!exists)
                    transaction.Insert(config);
                else
                    transaction.Update(config);

                // The user is loaded inside the same transaction only to get the username for the
                // event text.
                var user = transaction.LoadRequired<User>(OctopusPrincipal.Id);

                var spaceId = spacePartition.GetSpaceId<Event>();
                // The event is written through the same transaction as a system runner, so it is
                // stored together with the configuration change.
                eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.Saved, spaceId)
                    .AppendReference(user.Username, OctopusPrincipal.Id)
                    .Append("'s dashboard preferences were modified"), config);

                // The configuration write and the event are committed together, and only at this
                // point.
                transaction.Commit();
            }

            // The response is mapped from the in-memory config after the transaction block has
            // closed.
            return resultRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<DashboardConfigurationResource>(config, ResourceMapperMode.Synchronous));
        }

        static readonly OctopusJsonRegistration<DashboardConfigurationResource> resultRegistration = RegisterReturnedResponse<DashboardConfigurationResource>(HttpStatusCode.OK);

        static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");

        static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
    }
}
