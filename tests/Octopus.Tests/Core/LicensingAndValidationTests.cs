/*
 * Tests licence compliance, the subscription expiry policy and several validators. Licence
 * evaluators are asked whether a project count is compliant at a fixed Now. The expiry policy
 * writes into a result builder using a clock pinned to that same Now, and the validators run on
 * small inputs built with the model's factory methods.
 */
using NodaTime;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Core.Licensing;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Policies;
using Octopus.Core.Validation;

namespace Octopus.Tests.Core;

public class LicensingAndValidationTests
{
    static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// NumberOfProjets carries the count under test, and every evaluation uses the same fixed Now.
    /// </summary>
    static bool Compliant(ILicenseEvaluator evaluator, int projects)
        => evaluator.Evaluate(new LicenseEvaluationContext { Now = Now, NumberOfProjets = projects }).IsCompliant;

    [Fact]
    public void Free_edition_allows_one_active_project_and_a_normal_licence_its_limit_inclusive()
    {
        // The free edition allows one project. A normal licence of 5 accepts 5 and refuses 6, so
        // its limit is inclusive.
        Assert.True(Compliant(new FreeLicenseEvaluator(), 1));
        Assert.False(Compliant(new FreeLicenseEvaluator(), 2));
        Assert.True(Compliant(new NormalLicenseEvaluator(5), 5));
        Assert.False(Compliant(new NormalLicenseEvaluator(5), 6));
    }

    [Fact]
    public void Expired_trial_gives_two_days_grace_then_falls_back_to_the_free_edition_limit()
    {
        // One day after expiry the trial is still in grace, so even 10 projects pass. Three days
        // after expiry, only the free edition's single project passes.
        Assert.True(Compliant(new TrialLicenseEvaluator(Now.AddDays(-1)), 10));
        Assert.False(Compliant(new TrialLicenseEvaluator(Now.AddDays(-3)), 2));
        Assert.True(Compliant(new TrialLicenseEvaluator(Now.AddDays(-3)), 1));
    }

    /// <summary>
    /// Returns the fixed Now as UTC, local and NodaTime time alike, so the result never depends on
    /// when the test runs.
    /// </summary>
    sealed class FixedClock(DateTimeOffset now) : Octopus.Time.IClock
    {
        public DateTimeOffset GetUtcTime() => now;
        public DateTimeOffset GetLocalTime() => now;
        public Instant GetCurrentInstant() => Instant.FromDateTimeOffset(now);
    }

    static LicenseCheckResult SubscriptionCheck(LocalDate validTo)
    {
        var builder = new LicenseCheckResultBuilder(new LicenseKey { Kind = LicenseKey.LicenseKind.Subscription, ValidTo = validTo });
        // The policy adds its findings to the builder, and Build then produces the result being
        // checked.
        new SelfHostedSubscriptionExpiryPolicy(new FixedClock(Now)).Apply(builder);
        return builder.Build();
    }

    [Fact]
    public void Subscription_past_its_end_date_prevents_activities_while_its_last_day_only_warns()
    {
        // An end date the day before Now is non-compliant. An end date equal to Now's date stays
        // compliant but carries a warning.
        Assert.False(SubscriptionCheck(new LocalDate(2026, 5, 31)).IsCompliant);
        var lastDay = SubscriptionCheck(new LocalDate(2026, 6, 1));
        Assert.True(lastDay.IsCompliant);
        Assert.True(lastDay.HasWarnings());
    }

    static MachinePackageCacheRetentionPolicy Quantities(int? packages, int? versions)
        => MachinePackageCacheRetentionPolicy.CreateQuantitiesPolicy(packages, MachinePackageCacheRetentionUnit.Items, versions, MachinePackageCacheRetentionUnit.Items);

    [Fact]
    public void Package_cache_quantities_need_non_zero_packages_and_positive_versions_while_other_strategies_are_not_checked()
    {
        var validator = new MachinePackageCacheRetentionPolicyValidator();

        // A packages value of -1 passes, while 0 and null fail, and 0 versions also fail. The
        // default strategy is accepted without these checks.
        Assert.True(validator.Validate(Quantities(-1, 2)).IsValid);
        Assert.False(validator.Validate(Quantities(0, 2)).IsValid);
        Assert.False(validator.Validate(Quantities(5, 0)).IsValid);
        Assert.False(validator.Validate(Quantities(null, 2)).IsValid);
        Assert.True(validator.Validate(MachinePackageCacheRetentionPolicy.CreateDefaultPolicy()).IsValid);
    }

    [Fact]
    public void Default_and_free_space_package_cache_policies_refuse_overrides()
    {
        // Neither the default nor the free-space strategy accepts an override value.
        Assert.Throws<ArgumentException>(() => MachinePackageCacheRetentionPolicy.CreateDefaultPolicyWithOverrides(quantityOfVersions: 3));
        Assert.Throws<ArgumentException>(() => MachinePackageCacheRetentionPolicy.CreateFreeSpacePolicyWithOverrides(packageUnit: MachinePackageCacheRetentionUnit.Items));
    }

    [Fact]
    public void Unknown_timezone_is_a_validation_failure_naming_it()
    {
        var validator = new TimezonePropertyValidator();
        Assert.True(validator.Validate("UTC").IsValid);
        // An unknown zone yields exactly one error, and its message quotes the zone name.
        var failure = Assert.Single(validator.Validate("Mars/Olympus").Errors);
        Assert.Contains("'Mars/Olympus' was not found", failure.ErrorMessage);
    }

    [Fact]
    public void Helm_feed_without_a_uri_is_a_validation_failure()
    {
        // The feed is built with no URI at all, and the Helm feed validator rejects it.
        var feed = new DockerFeed(new CalvaDor.MessageContracts.Features.Spaces.SpaceId("Spaces-1"), new CalvaDor.MessageContracts.Features.Feeds.FeedId("Feeds-1"), "Helm", "helm");

        Assert.False(new HelmFeedValidator().Validate(feed).IsValid);
    }

}
