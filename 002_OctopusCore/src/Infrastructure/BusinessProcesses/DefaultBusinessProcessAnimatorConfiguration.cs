/*
 * Fallback animator timing: start at once, poll every 5 seconds while idle and every second after
 * finding pending work.
 */
using System;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.BusinessProcesses;

class DefaultBusinessProcessAnimatorConfiguration<T, TKey> : IBusinessProcessAnimatorConfiguration<T, TKey> where T : class, IBusinessProcess, IId<TKey>
{
    public TimeSpan StartDelay => TimeSpan.Zero;
    public TimeSpan IdlePollInterval => TimeSpan.FromSeconds(5);
    public TimeSpan ActivePollInterval => TimeSpan.FromSeconds(1);
}
