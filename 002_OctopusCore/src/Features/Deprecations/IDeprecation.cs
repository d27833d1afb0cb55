/*
 * Describes a deprecation through identifying and display metadata, soft and hard removal
 * instants, an asynchronous feature check and an Enforce step that takes an untyped context. The
 * generic IDeprecation<TContext> adds a typed Enforce overload alongside the object-based one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Features.Deprecations
{
    /// <summary>
    /// TContext is contravariant (in), so a deprecation for a base context type can be used where a
    /// derived context is expected.
    /// </summary>
    public interface IDeprecation<in TContext> : IDeprecation
    {
        Task Enforce(TContext context, CancellationToken cancellationToken);
    }

    public interface IDeprecation
    {
        DeprecationUsageId DeprecationUsageId { get; }
        string Title { get; }
        string Message { get; }
        Uri Link { get; }
        bool IsDeprecated { get; }

        string? Owner { get; }
        Instant SoftRemovalDate { get; }
        Instant HardRemovalDate { get; }
        Task<bool> IsFeatureEnabled(CancellationToken cancellationToken);
        Task Enforce(object context, CancellationToken cancellationToken);
    }
}
