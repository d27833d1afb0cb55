/*
 * Gathers the parts of a license check result through chainable calls — a key stack, messages,
 * limit statuses and features — and passes them to LicenseCheckResult in Build. It starts from a
 * non-null key. Each SupersedeLicenseKey pushes a replacement, so the effective key is the one
 * pushed last and the initial key stays at the bottom. Only the Error-level adders affect
 * compliance, and only when given the core feature id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model;

namespace Octopus.Core.Features.Licensing;

/// <summary>
/// To be used exclusively by LicensingSchemes to construct the LicenseCheckResult
/// </summary>
public class LicenseCheckResultBuilder
{
    readonly List<LicenseLimitStatus> limits = new();
    readonly List<LicenseMessage> messages = new();
    readonly Stack<LicenseKey> licenseKeyStack = new();
    readonly List<ILicenseFeature> features = new();

    public LicenseCheckResultBuilder(LicenseKey startingLicenseKey)
    {
        // Rejecting null here means the stack is never empty, so EffectiveLicenseKey and
        // InitialLicenseKey can't throw on this builder.
        if (startingLicenseKey is null)
        {
            throw new ArgumentNullException(nameof(startingLicenseKey));
        }

        licenseKeyStack.Push(startingLicenseKey);
    }

    public LicenseKey EffectiveLicenseKey => licenseKeyStack.First();

    public LicenseKey InitialLicenseKey => licenseKeyStack.Last();

    /// <summary>
    /// The lists are copied with ToArray, so adds made after Build leave that result unchanged. The
    /// stack goes over by reference, though, so a SupersedeLicenseKey made after Build changes that
    /// result's EffectiveLicenseKey.
    /// </summary>
    public LicenseCheckResult Build() => new LicenseCheckResult(licenseKeyStack, messages.ToArray(), limits.ToArray(), features.ToArray());

    public LicenseCheckResultBuilder SupersedeLicenseKey(LicenseKey replacementKey)
    {
        // Example: start with A, supersede with B, then C. EffectiveLicenseKey is C and
        // InitialLicenseKey is still A. Unlike the constructor, this does no null check.
        licenseKeyStack.Push(replacementKey);

        return this;
    }

    public LicenseCheckResultBuilder AddInfoMessage(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
    {
        messages.Add(LicenseMessage.Information(licenseFeatureId, message, includeInTaskLogs, messagePolicy));
        return this;
    }

    public LicenseCheckResultBuilder AddNoticeMessage(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
    {
        messages.Add(LicenseMessage.Notice(licenseFeatureId, message, includeInTaskLogs, messagePolicy));
        return this;
    }

    public LicenseCheckResultBuilder AddWarningMessage(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
    {
        messages.Add(LicenseMessage.Warning(licenseFeatureId, message, includeInTaskLogs, messagePolicy));
        return this;
    }

    public LicenseCheckResultBuilder AddErrorMessageAndPreventActivities(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
    {
        // Given the core feature id, this entry makes IsCompliant false on the built result. With
        // any other id it only raises the worst disposition and appears in the error texts.
        messages.Add(LicenseMessage.Error(licenseFeatureId, message, includeInTaskLogs, messagePolicy));
        return this;
    }

    public LicenseCheckResultBuilder AddLimitInfo(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
    {
        // The caller chooses the level. Nothing here compares currentUsage with the limit; both
        // are simply recorded with the message.
        limits.Add(LicenseLimitStatus.Information(licenseFeatureId, limit, currentUsage, message));
        return this;
    }

    public LicenseCheckResultBuilder AddLimitNotice(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
    {
        limits.Add(LicenseLimitStatus.Notice(licenseFeatureId, limit, currentUsage, message));
        return this;
    }

    public LicenseCheckResultBuilder AddLimitWarning(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
    {
        limits.Add(LicenseLimitStatus.Warning(licenseFeatureId, limit, currentUsage, message));
        return this;
    }

    public LicenseCheckResultBuilder AddLimitErrorAndPreventActivities(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
    {
        // As with error messages, only a core-feature limit error blocks activities through
        // IsCompliant.
        limits.Add(LicenseLimitStatus.Error(licenseFeatureId, limit, currentUsage, message));
        return this;
    }

    public LicenseCheckResultBuilder AddFeature(ILicenseFeature licenseFeature)
    {
        features.Add(licenseFeature);
        return this;
    }
}
