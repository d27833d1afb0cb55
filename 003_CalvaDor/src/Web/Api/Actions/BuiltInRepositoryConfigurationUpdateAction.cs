/*
 * Applies an edit to the single stored built-in package repository configuration. The posted
 * resource is bound and validated, the one configuration record is loaded by its fixed singleton
 * id and the resource is copied onto it. The day count for deleting unreleased packages is then
 * turned into a TimeSpan. An audit event, the update and the commit all run on one transaction,
 * and the saved configuration is mapped back and returned as JSON.
 */
using System;
using Nancy;
using Nancy.Extensions;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Filters;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources.NuGet;
using Octopus.Core.Resources.Observability;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Web.Api.Actions.Observability;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.Actions
{
    public class BuiltInRepositoryConfigurationUpdateAction : CustomActionResponder<BuiltInRepositoryConfigurationUpdateAction>
    {
        readonly IRelationalTransaction transaction;
        readonly IEventStore eventStore;

        public BuiltInRepositoryConfigurationUpdateAction(IRelationalTransaction transaction, IEventStore eventStore)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
        }

        protected override Response Execute()
        {
            var resource = BindAndValidate<BuiltInRepositoryConfigurationResource>();
            // A failed bind or validation returns 400 before any record is loaded or changed.
            if (!ModelValidationResult.IsValid)
                return ErrorResponse.BadRequest(ModelValidationResult);

            var configuration = transaction.LoadRequired<BuiltInRepositoryConfiguration>(BuiltInRepositoryConfiguration.SingletonId);

            // The general mapping runs first, so the retention value set just below is the one
            // that is saved for that field.
            ResourceMapper.ApplyToExisting(resource, configuration);

            if (resource.DeleteUnreleasedPackagesAfterDays != null)
            {
                // Zero and negative counts are rejected; for example 0 gives a 400, while 1
                // becomes TimeSpan.FromDays(1), which is 24 hours. A null count clears the stored
                // value instead.
                if (resource.DeleteUnreleasedPackagesAfterDays < 1)
                    return ErrorResponse.BadRequest("Unreleasd packages can't be automatically deleted any sooner than one day after publishing.");
                configuration.DeleteUnreleasedPackagesAfter = TimeSpan.FromDays(resource.DeleteUnreleasedPackagesAfterDays.Value);
            }
            else
                configuration.DeleteUnreleasedPackagesAfter = null;

            // The event is written on the same transaction as the update, so the commit saves both
            // together.
            eventStore.Store(
                transaction,
                Event.Build(EventCategory.Changed)
                    .Append("Built-in Repository Configuration was changed."),
                configuration,
                OctopusPrincipal
            );

            transaction.Update(configuration);
            transaction.Commit();

            // The reply is built from the updated entity rather than echoed from the request.
            return Response.AsOctopusJson(ResourceMapper.ConvertTo<BuiltInRepositoryConfigurationResource>(configuration));
        }
    }
}
