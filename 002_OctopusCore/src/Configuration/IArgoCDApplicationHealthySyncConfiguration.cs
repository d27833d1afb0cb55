/*
 * Interval for checking pending interruptions during application healthy sync.
 */
using System;

namespace Octopus.Core.Configuration
{
    public interface IArgoCDApplicationHealthySyncConfiguration
    {
        TimeSpan CheckPendingInterruptionsInterval { get; }
    }
}
