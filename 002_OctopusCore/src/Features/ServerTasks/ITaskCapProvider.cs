/*
 * Works with the task cap granted by the license through a cached value. One method reads the
 * cache, one refreshes it, and one takes a new license key. Reading returns a plain int.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Configuration;

namespace Octopus.Core.Features.ServerTasks;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global", Justification = "This struct is widely used")]
[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "This struct is widely used")]
public interface ITaskCapProvider
{
    int GetCachedLicensedTaskCap();
    void RefreshCachedLicensedTaskCap();
    void UpdateLicense(LicenseKey licenseKey);
}
