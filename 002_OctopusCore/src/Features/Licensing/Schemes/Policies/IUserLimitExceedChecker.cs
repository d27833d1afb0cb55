/*
 * Counts usage against license limits. Task usage comes in synchronous and asynchronous forms.
 * User usage takes the key and an optional user being added, which defaults to null. Active users
 * can be counted from a given time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public interface ITaskLimitUsageCalculator
{
    int GetUsage();
    Task<int> GetUsageAsync(CancellationToken cancellationToken);
}

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public interface IUserUsageCalculator
{
    int GetUsageForLicensing(LicenseKey? licenseKey, User? newUserToAdd = null);
    int GetActiveUserCountSince(DateTimeOffset from);
}
