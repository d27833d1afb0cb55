/*
 * Adds a lifecycle-type filter to queries by parsing the contract's string-backed type into the
 * model enum.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using LifecycleType = CalvaDor.MessageContracts.Features.Projects.LifecycleType;

namespace Octopus.Core.Features.Lifecycles
{
    public static class GetLifecyclesRequestExtensionMethods
    {
        public static IQueryable<LifecycleBase> FilterByType(this IQueryable<LifecycleBase> query, LifecycleType lifecycleType)
        {
            // A null type applies no filter, and the query passes through unchanged.
            if (lifecycleType is null) return query;
            // Parsing ignores case, so "progression" yields Progression. An unknown name makes
            // Enum.Parse throw ArgumentException before the switch runs.
            var typeEnum = Enum.Parse<Model.Lifecycles.LifecycleType>(lifecycleType.Value, true);
            // Any parsed member other than the two listed raises DomainException.
            return typeEnum switch
            {
                Model.Lifecycles.LifecycleType.Progression => query.Where(x => x.Type == Model.Lifecycles.LifecycleType.Progression),
                Model.Lifecycles.LifecycleType.EphemeralEnvironment => query.Where(x => x.Type == Model.Lifecycles.LifecycleType.EphemeralEnvironment),
                _ => throw new DomainException($"Lifecycle type '{lifecycleType}' is not supported")
            };
        }
    }
}
