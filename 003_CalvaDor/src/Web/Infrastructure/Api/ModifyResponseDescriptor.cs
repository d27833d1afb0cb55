/*
 * Updates an existing document by ID from a bound request body. It checks the ID and the body,
 * loads the model and refuses read-only models. Persistence rules then run at four fixed points:
 * before mapping, after mapping, after the update and after commit. Any rule that returns a
 * response ends the request at that point. Between these points the mapped model is validated and,
 * for documents, an "Updated" audit event is stored. A successful run returns 200 with the model
 * converted back to TResource.
 */
using System.Collections.Generic;
using Nancy;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.Data;
using Octopus.Data.Resources;
using Octopus.Shared.Util;
using EventCategory = Octopus.Core.Model.Events.EventCategory;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ModifyResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IModifyResponseDescriptor
        where TModel : class, IId
        where TResource : IResource
    {
        public ModifyResponseDescriptor() : base(typeof(TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }

        public class Responder : Responder<ModifyResponseDescriptor<TModel, TResource>>
        {
            static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the resource");
            readonly IOctopusRelationalTransaction transaction;
            readonly IEventStore eventStore;
            readonly IEnumerable<IDocumentValidator> validators;

            public Responder(
                IOctopusRelationalTransaction transaction,
                IEventStore eventStore,
                IEnumerable<IDocumentValidator> validatorsForDocuments)
            {
                this.transaction = transaction;
                this.eventStore = eventStore;
                this.validators = validatorsForDocuments;
            }

            protected override Permission ActionLevelPermission => Permission.None;

            protected override Response Execute()
            {
                var id = idParameter.GetValue(this);
                if (string.IsNullOrWhiteSpace(id))
                    return ErrorResponse.BadRequest("No ID was provided.");

                // A None result means that no body was bound. The validation errors from binding
                // are read separately, through ModelValidationResult, two steps later.
                var mappedResultMaybe = this.BindAndValidate<TResource>();
                if(mappedResultMaybe.None())
                    return ErrorResponse.BadRequest("No request body was supplied");

                var mappedResult = mappedResultMaybe.Value;
                if (!ModelValidationResult.IsValid)
                    return ErrorResponse.BadRequest(ModelValidationResult);

                var model = transaction.LoadRequired<TModel>(id);
                // The read-only check comes before any rule runs, so no persistence rule ever sees
                // an update to a read-only model.
                if (model is ICouldBeReadOnly readOnlyModel && readOnlyModel.IsReadOnly)
                    return ErrorResponse.BadRequest("This resource is read-only and cannot be modified");

                // BeforeMap rules see the model exactly as stored, next to the incoming resource,
                // so they can compare old values with new ones.
                var response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.BeforeMap(model, mappedResult, ctx));
                if (response != null)
                    return response;

                // After this call the model holds the request's values in memory only; nothing has
                // been written yet.
                mappedResult.ApplyToExisting(model);
                
                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterMapBeforeStore(model, mappedResult, ctx));
                if (response != null)
                    return response;

                // Validation runs after the AfterMapBeforeStore rules, so changes those rules
                // make, such as role normalisation, are validated too.
                var validationResult = ValidateModel(validators, model);
                if (!validationResult.IsValid)
                    return ErrorResponse.BadRequest(validationResult);

                // Only models that are IDocument get an audit event; any other model is updated
                // without one.
                if (model is IDocument doc)
                {
                    string spaceId = null;
                    if (model is IHaveSpace haveSpace)
                    {
                        spaceId = haveSpace.SpaceId;
                    }

                    // The first custom audit rule that returns a builder wins. Otherwise the
                    // default text reads as the model type's display name, a reference to the
                    // document, then "was modified".
                    var evt = ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(model, EventCategory.Updated)) ??
                              Event.Build(EventCategory.Updated, spaceId)
                                  .Append(model.GetType().DisplayName())
                                  .Append(" ")
                                  .AppendReference(doc.Name, doc.Id)
                                  .Append(" was modified");

                    // The event is stored through the system runner, before the model update.
                    eventStore.Store(transaction.AsSystemRunner(), evt, model);
                }

                transaction.Update(model);

                // A response from an AfterStore rule returns before Commit is reached.
                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterStore(model, mappedResult, ctx));
                if (response != null)
                    return response;

                transaction.Commit();

                // An AfterCommit response replaces the 200 even though the changes are already
                // committed.
                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterCommit(model, mappedResult, ctx));
                if (response != null)
                    return response;

                var resource = model.ConvertTo<TResource>();
                return Response.AsOctopusJson(resource).WithStatusCode(HttpStatusCode.OK);
            }
        }
    }
}
