/*
 * Animator timing per entity type; the default members match the fallback class, so implementers
 * can override only the intervals they change.
 */
using System;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.BusinessProcesses;

interface IBusinessProcessAnimatorConfiguration<T, TKey> where T : class, IBusinessProcess, IId<TKey>
{
    TimeSpan StartDelay => TimeSpan.Zero;

    TimeSpan IdlePollInterval => TimeSpan.FromSeconds(5);
    TimeSpan ActivePollInterval => TimeSpan.FromSeconds(1);
}
