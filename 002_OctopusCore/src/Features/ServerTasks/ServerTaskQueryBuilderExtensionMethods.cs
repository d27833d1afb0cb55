/*
 * Filters server task queries for two request shapes. Each FilterBy overload first applies the
 * filters shared by both shapes, then the ones specific to its own filter type, passing the
 * canonical tag name mapper and tenant query to both stages.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.ServerTasks
{
    public static partial class ServerTaskQueryBuilderExtensionMethods
    {
        public static IQueryable<ServerTask> FilterBy(this IQueryable<ServerTask> query, ServerTasksFilters filters, ICanonicalTagNameMapper canonicalTagNameMapper, IQueryable<Interruption> interruptionQuery, IQueryable<Tenant> tenantQuery)
        {
            return ApplySpecificFilters(
                ApplyCommonFilters(query, filters, canonicalTagNameMapper, interruptionQuery, tenantQuery), filters,
                canonicalTagNameMapper, tenantQuery);
        }

        public static IQueryable<ServerTask> FilterBy(this IQueryable<ServerTask> query, BffServerTasksFilters filters, ICanonicalTagNameMapper canonicalTagNameMapper, IQueryable<Interruption> interruptionQuery, IQueryable<Tenant> tenantQuery)
        {
            // The interruption query feeds only the common stage; this overload differs from the
            // other only in calling ApplyBffSpecificFilters for its second stage.
            return ApplyBffSpecificFilters(
                ApplyCommonFilters(query, filters, canonicalTagNameMapper, interruptionQuery, tenantQuery), filters,
                canonicalTagNameMapper, tenantQuery);
        }
    }
}
