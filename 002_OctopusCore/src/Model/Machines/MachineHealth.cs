/*
 * Immutable snapshot of one machine's last health check, with deep cloning and equality generated
 * from the attributes. The constructor takes every value at once, which also lets Json.NET build
 * it through that constructor, with the version parameter read by OctopusVersionConverter. Version
 * and framework description are stored as nullable fields, and their public getters substitute
 * defaults, so readers never receive null for them.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Versioning;

#nullable enable
namespace Octopus.Core.Model.Machines;

[GenerateIDeepCloneable, GenerateIEquatable]
public partial class MachineHealth
{
    private readonly IVersion? version;
    private readonly DateTimeOffset lastChecked;
    private readonly string? dotnetFrameworkDescription;

    public MachineHealth(MachineStatus status,
        [JsonConverter(typeof(OctopusVersionConverter))]
        IVersion? version,
        UpgradeStatus upgradeStatus,
        bool hasLatestCalamari,
        DateTimeOffset lastChecked,
        string? certificateSignatureAlgorithm,
        DateTimeOffset? unavailableSince,
        string? dotnetFrameworkDescription,
        MachinePrecheck? precheck)
    {
        Status = status;
        this.version = version;
        UpgradeStatus = upgradeStatus;
        HasLatestCalamari = hasLatestCalamari;
        this.lastChecked = lastChecked;
        UnavailableSince = unavailableSince;
        CertificateSignatureAlgorithm = certificateSignatureAlgorithm;
        this.dotnetFrameworkDescription = dotnetFrameworkDescription;
        // A precheck is kept only when its IsUsable is true; a null or unusable precheck is stored
        // as null, so callers only ever see a usable one.
        Precheck = precheck?.IsUsable == true ? precheck : null;
    }

    public MachineStatus Status { get; }
    public string? CertificateSignatureAlgorithm { get; }

    /// <summary>
    /// A missing version reads as semantic version 0.0.0, so a machine that reported no version
    /// compares lower than any real one.
    /// </summary>
    public IVersion Version => version ?? VersionFactory.CreateSemanticVersion("0.0.0", false);

    /// <summary>
    /// Null descriptions read as the literal "Unknown" rather than null.
    /// </summary>
    public string DotNetFrameworkDescription => dotnetFrameworkDescription ?? "Unknown";

    public UpgradeStatus UpgradeStatus { get; }

    public bool HasLatestCalamari { get; }
    public DateTimeOffset LastChecked => lastChecked;
    public DateTimeOffset? UnavailableSince { get; }

    public MachinePrecheck? Precheck { get; }
}
