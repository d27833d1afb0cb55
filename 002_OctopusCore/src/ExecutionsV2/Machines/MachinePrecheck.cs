/*
 * Holds the facts gathered about a machine before an upgrade: its operating system name and
 * version, architecture, setsid support and bootstrapper name. All of them are fixed at
 * construction and read through get-only members, and IsUsable combines three of them into a
 * single readiness check.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.ExecutionsV2.Machines
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class MachinePrecheck
    {
        readonly string? operatingSystemName;
        readonly string? architecture;
        readonly string? bootstrapperName;

        /// <summary>
        /// Every argument may be null and none is checked here, so a partly filled precheck can be
        /// built; callers find out it is incomplete only through IsUsable.
        /// </summary>
        public MachinePrecheck(int? operatingSystemMajorVersion,
                               int? operatingSystemMinorVersion,
                               string? operatingSystemName,
                               string? architecture,
                               bool? supportsSetSid,
                               string? bootstrapperName)
        {
            OperatingSystemMajorVersion = operatingSystemMajorVersion;
            OperatingSystemMinorVersion = operatingSystemMinorVersion;
            this.operatingSystemName = operatingSystemName;
            this.architecture = architecture;
            SupportsSetSid = supportsSetSid;
            this.bootstrapperName = bootstrapperName;
        }

        public int? OperatingSystemMajorVersion { get; }
        public int? OperatingSystemMinorVersion { get; }

        [MemberNotNullWhen(true, nameof(IsUsable))]
        public string? OperatingSystemName => operatingSystemName;

        [MemberNotNullWhen(true, nameof(IsUsable))]
        public string? Architecture => architecture;

        public bool? SupportsSetSid { get; }

        [MemberNotNullWhen(true, nameof(IsUsable))]
        public string? BootstrapperName => bootstrapperName;

        /// <summary>
        /// Returns true if the machine has everything required to be able to upgrade.
        /// </summary>
        public bool IsUsable => BootstrapperName != null
                                && Architecture != null
                                && OperatingSystemName != null;
    }
}
