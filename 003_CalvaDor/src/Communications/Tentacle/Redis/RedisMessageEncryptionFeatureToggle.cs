/*
 * Declares an environment-variable-only feature toggle for Redis message encryption. It is on by
 * default and carries an owner, a removal deadline and a follow-up note.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Communications.Tentacle.Redis;

public class RedisMessageEncryptionFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    public override bool DefaultValue => true;
    public override string FollowUp => "Remove if this is always enabled.";
}
