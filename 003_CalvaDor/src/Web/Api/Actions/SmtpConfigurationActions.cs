/*
 * Two HTTP actions for the single stored SMTP configuration, both requiring ConfigureServer. The
 * get action returns the stored document with a default port filled in. The update action merges
 * the request into the stored document, validates the merged result, records an audit event and
 * commits.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Smtp;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SmtpConfigurationGetAction : CustomActionResponder<SmtpConfigurationGetAction>
    {
        readonly IRelationalTransaction transaction;

        public SmtpConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        protected override Response Execute()
        {
            var smtpConfiguration = transaction.LoadRequired<SmtpConfiguration>(SmtpConfiguration.SingletonId);
            // A stored port of 0 is treated as unset and reported as 25. The change is made only
            // on the loaded object and is not written back here.
            if (smtpConfiguration.SmtpPort == 0)
                smtpConfiguration.SmtpPort = 25;

            return Response.AsOctopusJson(smtpConfiguration.ConvertTo<SmtpConfigurationResource>(), HttpStatusCode.OK);
        }
    }

    public class SmtpConfigurationUpdateAction : CustomActionResponder<SmtpConfigurationUpdateAction>
    {
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly ISpacePartition spacePartition;
        readonly IEnumerable<IDocumentValidator> validators;

        public SmtpConfigurationUpdateAction(
            IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            ISpacePartition spacePartition,
            IEnumerable<IDocumentValidator> validators)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.validators = validators;
        }

        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        protected override Response Execute()
        {
            var boundResource = this.BindAndValidate<SmtpConfigurationResource>();
            if (boundResource.None())
                return ErrorResponse.BadRequest("No request body was supplied.");

            var smtpResource = boundResource.Value;
            if (!ModelValidationResult.IsValid)
                return ErrorResponse.BadRequest(ModelValidationResult);

            var existingConfiguration = transaction.LoadRequired<SmtpConfiguration>(SmtpConfiguration.SingletonId);
            // Incoming values are applied to the stored document before document validation, so
            // the registered validators judge the merged result and not the request alone. A
            // failure returns 400 before anything is stored.
            smtpResource.ApplyToExisting(existingConfiguration);

            var validationResult = this.ValidateModel(validators, existingConfiguration);
            if (!validationResult.IsValid)
                return ErrorResponse.BadRequest(validationResult);

            // The audit event goes through the same transaction's system runner, so it is
            // committed together with the updated document.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(EventCategory.Modified, spacePartition.GetSpaceId<Event>())
                    .Append($"SMTP Configuration was changed."),
                existingConfiguration);

            transaction.Update(existingConfiguration);
            transaction.Commit();

            // The reply is built from the merged, committed document, not from the request.
            return Response.AsOctopusJson(existingConfiguration.ConvertTo<SmtpConfigurationResource>(), HttpStatusCode.OK);
        }
    }
}
