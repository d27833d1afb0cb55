/*
 * Generates a new API key for a user given by the userId parameter. It binds and validates an
 * ApiKeyResource body, creates the key, records an event and commits. It then returns the mapped
 * key resource with the plain key value added. Each failed check returns its own registered
 * bad-request response before anything is written.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Api.Registration;
using CalvaDor.Web.Mapping;
using System.Collections.Generic;

namespace CalvaDor.Web.Api.Actions
{
    public class CreateApiKeyAction : CustomActionResponder<CreateApiKeyAction>
    {
        private static readonly ParameterProperty<string> userIdParameter = RegisterParameter<string>("userId", "ID of the user", true);
        private static readonly OctopusJsonRegistration<ApiKeyResource> resultRegistration = RegisterReturnedResponse<ApiKeyResource>();
        private static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
        private static readonly BadRequestRegistration badRequestRegistration = RegisterBadRequest("Model validation failed.");

        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEnumerable<IDocumentValidator> validators;
        private readonly IEventStore eventStore;
        private readonly IResourceMapper resourceMapper;
        private readonly ISpacePartition spacePartition;

        public CreateApiKeyAction(IOctopusRelationalTransaction transaction, ISpacePartition spacePartition, IEnumerable<IDocumentValidator> validators, IEventStore eventStore, IResourceMapper resourceMapper)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.validators = validators;
            this.resourceMapper = resourceMapper;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.Public; }
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var userId = userIdParameter.GetValue(this);
            // A missing, empty or whitespace-only userId is rejected before the body is read.
            if (string.IsNullOrWhiteSpace(userId)) return userIdParameter.BadRequestRegistration().Response();

            var sentResourceMaybe = this.BindAndValidate<ApiKeyResource>();
            // BindAndValidate yields an empty Maybe when there is no body, which is reported
            // separately from a body that fails validation.
            if (sentResourceMaybe.None()) return noRequestBody.Response();

            // The document validators check the bound resource, and a failure returns the
            // model-validation bad request with its details.
            var validationResult = this.ValidateModel(validators, sentResourceMaybe.Value);
            if (!validationResult.IsValid) return badRequestRegistration.Response(validationResult);

            var user = transaction.LoadRequired<User>(userId);
            user.ApiKey = null;

            // GenerateFor returns the key record to store and hands back the plain key value
            // through the out parameter, so the two travel separately.
            var apiKey = ApiKey.GenerateFor(user.Id, sentResourceMaybe.Value.Purpose, out var apiKeyValue);
            transaction.Insert(apiKey, apiKey.Id); //we want to store by id instead of space partition

            // The event references the user by username and id and is written in the same
            // transaction, so it commits along with the new key.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(EventCategory.Modified, spacePartition.GetSpaceId<Event>())
                    .Append("API key '" + sentResourceMaybe.Value.Purpose + "' for ").AppendReference(user.Username, user.Id).Append(" was generated."),
                user);

            transaction.Commit();
            // Mapping happens after the commit. The plain value is then set on the result, so the
            // response carries it alongside the mapped fields.
            var result = resourceMapper.ConvertTo<ApiKeyResource>(apiKey, mode: ResourceMapperMode.Documentation);
            result.ApiKey = apiKeyValue;

            return resultRegistration.ReturnOctopusJson(this, result);
        }
    }
}
