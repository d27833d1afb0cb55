/*
 * Takes an edited Let's Encrypt configuration from an administrator, checks it, merges it onto the
 * stored singleton record, records an audit event and commits. The request is refused before
 * anything is written if the body is missing, if it fails model validation, or if it tries to
 * switch Enabled from false to true. Keeping an already enabled configuration enabled, or
 * disabling it, is allowed.
 */
using Nancy;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Api.Actions
{
    public class LetsEncryptConfigurationUpdateAction : CustomActionResponder<LetsEncryptConfigurationUpdateAction>
    {
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly ISpacePartition spacePartition;

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        public LetsEncryptConfigurationUpdateAction(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }
        protected override Response Execute()
        {
            var payload = BindAndValidate<LetsEncryptConfigurationResource>();
            if (payload.None()) return ErrorResponse.BadRequest("No request body was supplied");
            var resource = payload.Value;

            // BindAndValidate fills ModelValidationResult, so this check only works after the bind
            // above.
            if (!ModelValidationResult.IsValid) return ErrorResponse.BadRequest(ModelValidationResult);

            var existing = transaction.LoadRequired<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);

            // Example: a stored Enabled of false with a requested true is refused, while a stored
            // true with a requested false passes and disables it.
            if (resource.Enabled && !existing.Enabled)
            {
                return ErrorResponse.BadRequest("Cannot set the Enabled flag to true directly. It can only be done by creating a ConfigureLetsEncrypt task.");
            }

            ResourceMapper.ApplyToExisting(resource, existing);

            // The event is built from the merged model and stored before Update and Commit, so the
            // audit entry describes the values that are about to be saved.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(EventCategory.Updated, spacePartition.GetSpaceId<Event>()).Append("Let's Encrypt configuration was changed."), existing);

            transaction.Update(existing);
            transaction.Commit();

            return Response.AsOctopusJson(ResourceMapper.ConvertTo<LetsEncryptConfigurationResource>(existing, ResourceMapperMode.ReadOnly));
        }
    }
}
