/*
 * Declares core aggregate contracts. An aggregate carries domain events and can raise its own
 * deletion. The internal business-process interface combines an aggregate with last-modified time
 * and a data version, and is advanced by TimePasses. A slugged type is a named type with a slug.
 */
using System;
using System.Diagnostics;
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public interface IAggregate
    {
        DomainEventsCollection DomainEvents { get; }
        void RaiseDeleted();
    }

    /// <summary>
    /// This interface defines a process containing multiple steps.
    /// </summary>
    interface IBusinessProcess : IAggregate, IHaveLastModified, IHaveDataVersion
    {
        BusinessProcessState BusinessProcessState { get; }
        void TimePasses(DateTimeOffset now);
    }

    public interface IHaveSlug : INamed
    {
        string Slug { get; }
    }
}
