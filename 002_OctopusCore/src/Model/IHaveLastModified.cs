/*
 * Exposes the last-modified time and lets callers advance it.
 */
using System;

namespace Octopus.Core.Model
{
    public interface IHaveLastModified
    {
        DateTimeOffset LastModified { get; }
        void BumpLastModified(DateTimeOffset lastModified);
    }
}
