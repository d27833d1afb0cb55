/*
 * Feature toggle with the slug below. It defaults to on for non-Windows hosts and off on Windows,
 * and Instant.MaxValue as the removal date sets no removal deadline.
 */
using System;
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class ForceDisableTentacleSha1SupportFeatureToggle : OctopusFeatureToggle
{
    public ForceDisableTentacleSha1SupportFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "force-disable-tentacle-sha1-support";

    public override bool DefaultValue => !OperatingSystem.IsWindows();

    public override string Owner => "Executions Foundations Team";

    public override Instant ToBeRemovedBy => Instant.MaxValue;
}
