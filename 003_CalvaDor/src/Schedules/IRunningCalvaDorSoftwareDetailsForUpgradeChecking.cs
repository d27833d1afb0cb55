/*
 * Exposes the running build's version as an IVersion and as NuGet strings, with and without a
 * long-term-support suffix, plus a long-term-support flag.
 */
using System;
using Octopus.Versioning;

namespace CalvaDor.Schedules
{
    public interface IRunningCalvaDorSoftwareDetailsForUpgradeChecking
    {
        IVersion Version { get; }
        string NuGetVersion { get; }
        string NuGetVersionWithLongTermSupportSuffix { get; }
        bool HasLongTermSupport { get; }
    }
}
