/*
 * Handles a create request and returns the stored resource with 201 Created and a Location header.
 * It binds the request body to a resource, validates it, maps it to a new model, inserts it,
 * records a creation audit event and commits. Persistence rules get four hooks: before mapping,
 * after mapping, after the insert and after the commit. A non-null result from any hook stops
 * processing and becomes the response. Rules that run before the insert can reject a request
 * without touching storage. A response from AfterCommit does not undo the commit, so the record
 * stays stored.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Extensions;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class CreateResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, ICreateResponseDescriptor, IHaveRules<IPersistenceRule>, IHaveRules, IHaveRules<ICustomAuditRule>
        where TModel : class, IId
        where TResource : IResource
    {
        public CreateResponseDescriptor()
            : base(typeof(TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }
       
        public class Responder : Responder<CreateResponseDescriptor<TModel, TResource>>
        {
            private static readonly InvalidModelRegistration invalidModelRegistration =
                RegisterInvalidModel("Model is invalid.");

            private static readonly OctopusJsonRegistration<TResource> resultRegistration =
                RegisterReturnedResponse<TResource>(HttpStatusCode.Created);

            private static readonly BadRequestRegistration badRequestRegistration =
                RegisterBadRequest("Model validation failed.");
            private static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
            private readonly IOctopusRelationalTransaction transaction;
            private readonly IEventStore eventStore;
            private readonly IEnumerable<IDocumentValidator> validators;


            public Responder(IOctopusRelationalTransaction transaction, IEventStore eventStore, IEnumerable<IDocumentValidator> validators)
            {
                this.transaction = transaction;
                this.eventStore = eventStore;
                this.validators = validators;
            }

            protected override Permission ActionLevelPermission => Permission.None;

            protected override IResponseProvider ExecuteRegistered()
            {
                // A missing body yields None and gets the "No request body" 400. Binding errors
                // are checked separately through ModelValidationResult.
                var maybe = BindAndValidate<TResource>();

                if (maybe.None()) return noRequestBody.Response();
                var resource = maybe.Value;

                if (!ModelValidationResult.IsValid)
                    return invalidModelRegistration.Response(ModelValidationResult);

                
                // BeforeMap receives null as the existing model because nothing has been stored
                // yet on create.
                var invalid = ExecuteRegisteredRules<IPersistenceRule>((ctx, rule) =>
                    rule.BeforeMap(null, resource, ctx));

                if (invalid != null) return invalid;

                var model = ResourceMapper.ApplyToNew<TModel>(resource);

                invalid = ExecuteRegisteredRules<IPersistenceRule>((ctx, rule) =>
                    rule.AfterMapBeforeStore(model, resource, ctx));

                if (invalid != null) return invalid;

                // Document validators check the mapped model, after the rules have had a chance to
                // change it.
                var validationResult = ValidateModel(validators, model);
                if (!validationResult.IsValid)
                    return badRequestRegistration.Response(validationResult);

                if (model is IHaveCustomId customId)
                {
                    // Models with a custom id get a slug built from their initial custom id. The
                    // predicate loads each candidate to test whether that id is already taken. The
                    // result is lowercased and trimmed before it is used as the id.
                    var slug = SlugGenerator
                        .GenerateSlug(customId.GetInitialCustomId(), i => transaction.Load<TModel>(i) != null)
                        .ToLowerInvariant().Trim();
                    transaction.Insert(model, slug);
                }
                else
                {
                    transaction.Insert(model);
                }

                // Only IDocument models produce an audit event. A custom audit rule's non-null
                // event replaces the default "<type> <name> was created" message, and the space id
                // is attached when the model has one.
                if (model is IDocument document)
                {
                    string spaceId = null;
                    if (model is IHaveSpace s)
                        spaceId = s.SpaceId;

                    eventStore.Store(transaction.AsSystemRunner(),
                        ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(model, EventCategory.Created)) ??
                        Event.Build(EventCategory.Created, spaceId)
                            .Append(model.GetType().DisplayName())
                            .Append(" ")
                            .AppendReference(document.Name, document.Id)
                            .Append(" was created"),
                        model);
                }

                invalid = ExecuteRegisteredRules<IPersistenceRule>((ctx, rule) =>
                    rule.AfterStore(model, resource, ctx));

                if (invalid != null) return invalid;

                // This saves any changes that AfterStore rules made to the model after the insert,
                // before the commit.
                transaction.AsSystemRunner().Update(model);

                transaction.Commit();

                invalid = ExecuteRegisteredRules<IPersistenceRule>((ctx, rule) =>
                    rule.AfterCommit(model, resource, ctx));

                if (invalid != null) return invalid;

                // The resource is converted in Stored mode, and its Self link, expanded to a full
                // path, becomes the Location header.
                var response = ResourceMapper.ConvertTo<TResource>(model, ResourceMapperMode.Stored);
                return resultRegistration.ReturnOctopusJson(this, response)
                    .WithHeader("Location", Context.ToFullPath(response.Links["Self"]));
            }
        }
    }
}
