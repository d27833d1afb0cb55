/*
 * Updates the server configuration singleton for callers with ConfigureServer. Execute answers 400
 * for a missing body, for failed model validation, or for a ServerUri that is not absolute.
 * Otherwise it loads the stored document, and ApplyChanges merges the request into it, records an
 * audit event and commits. The merged document is then returned in JSON.
 */
using System;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Server;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ServerConfigurationUpdateAction : CustomActionResponder<ServerConfigurationUpdateAction>
    {
        readonly ISpacePartition spacePartition;
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;

        public ServerConfigurationUpdateAction(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.spacePartition = spacePartition;
            this.transaction = transaction;
            this.eventStore = eventStore;
        }

        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        protected override Response Execute()
        {
            var boundResource = this.BindAndValidate<ServerConfigurationResource>();
            if (boundResource.None())
                return ErrorResponse.BadRequest("No request body was supplied.");

            var resource = boundResource.Value;

            if (!ModelValidationResult.IsValid)
                return ErrorResponse.BadRequest(ModelValidationResult);

            // A blank or whitespace ServerUri skips the check and is accepted as given. Any other
            // value must parse as an absolute URI, so a relative path such as 'api/server' is
            // rejected.
            if (!string.IsNullOrWhiteSpace(resource.ServerUri) && !IsValidUri(resource.ServerUri))
                return ErrorResponse.BadRequest($"{nameof(resource.ServerUri)} must be a valid Uri.");

            var featuresConfiguration = transaction.LoadRequired<ServerConfiguration>(ServerConfiguration.SingletonId);
            ApplyChanges(resource, featuresConfiguration);

            return Response.AsOctopusJson(featuresConfiguration.ConvertTo<ServerConfigurationResource>(ResourceMapperMode.Sharing), HttpStatusCode.OK);
        }

        void ApplyChanges(ServerConfigurationResource resource, ServerConfiguration featuresConfiguration)
        {
            resource.ApplyToExisting(featuresConfiguration);

            // The event is written through the system runner of this same transaction, so the
            // Commit below stores it together with the configuration change.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(EventCategory.Modified, spacePartition.GetSpaceId<Event>())
                    .Append("Server configuration was changed."),
                featuresConfiguration);

            transaction.Update(featuresConfiguration);
            transaction.Commit();
        }

        /// <summary>
        /// Also returns false for null or empty input, so it does not depend on the caller's own
        /// blank check.
        /// </summary>
        static bool IsValidUri(string value) =>
            !string.IsNullOrEmpty(value) && Uri.TryCreate(value, UriKind.Absolute, out _);
    }
}
