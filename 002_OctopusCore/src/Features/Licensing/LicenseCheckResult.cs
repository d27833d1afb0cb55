/*
 * Holds the outcome of one license check: a stack of license keys, the per-feature messages and
 * limit statuses, and the granted features. From these it derives compliance, severity checks,
 * text reports and the effective task and retention limits. Instances come from the builder, which
 * pushes superseding keys onto the stack, or from the two static factories for an unreadable key
 * and an installation not yet ready. Compliance looks only at Error entries tagged with the core
 * feature id, while the severity and message helpers look at every entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;
using RetentionUnit = Octopus.Core.Resources.RetentionUnit;
using Octopus.Shared.Util;
using NCrontab.Advanced.Extensions;

namespace Octopus.Core.Features.Licensing;

public class LicenseCheckResult : ILicenseLimits
{
    /// <summary>
    /// Every enum value, computed once, so GetMessages can use it as its default filter without
    /// calling Enum.GetValues each time.
    /// </summary>
    static readonly LicenseMessageDisposition[] AllLicenseMessageDispositions = Enum
        .GetValues(typeof(LicenseMessageDisposition))
        .OfType<LicenseMessageDisposition>()
        .ToArray();

    /// <summary>
    /// The top of the stack is the latest superseding key and the bottom is the key the check
    /// started from. The reference is stored as given, so later pushes on the same stack show
    /// through here.
    /// </summary>
    readonly Stack<LicenseKey> licenseKeyStack;

    public LicenseCheckResult(
        Stack<LicenseKey> licenseKeyStack,
        LicenseMessage[] messages,
        LicenseLimitStatus[] limits,
        ILicenseFeature[] features
    )
    {
        this.licenseKeyStack = licenseKeyStack;
        Messages = messages;
        Limits = limits;
        Features = features;
    }

    /// <summary>
    /// A stack enumerates from top to bottom, so First() is the most recently pushed key. On an
    /// empty stack, as built by NotReadyForLicenseCheckYet, this throws InvalidOperationException.
    /// </summary>
    public LicenseKey EffectiveLicenseKey => licenseKeyStack.First();

    /// <summary>
    /// Last() is the bottom of the stack, the key pushed first. With a single key, this and
    /// EffectiveLicenseKey return the same object.
    /// </summary>
    public LicenseKey InitialLicenseKey => licenseKeyStack.Last();
    public LicenseMessage[] Messages { get; }

    public ILicenseFeature[] Features { get; }

    public IEnumerable<LicenseMessage> TaskLogs => Messages?.Where(m => m.IncludeInTaskLogs) ?? Enumerable.Empty<LicenseMessage>();

    public LicenseLimitStatus[] Limits { get; }

    public bool IsCompliant => !FeatureActivitiesShouldBePrevented();

    /// <summary>
    /// The serial number of the starting key wins over any superseding key. With InvalidLicense and
    /// a null key, both sides are null and the result is null.
    /// </summary>
    public string SerialNumber => InitialLicenseKey?.SerialNumber ?? EffectiveLicenseKey?.SerialNumber!;

    bool FeatureActivitiesShouldBePrevented()
    {
        // Only core-feature entries count. An Error message for another feature id leaves the
        // installation compliant, but a core Error in either Messages or Limits makes this true.
        var preventFeatureActivityWhenError =
            Messages.Any(m => m.LicenseFeatureId == LicenseKey.CoreLicenseFeatureId
                              && m.Disposition == LicenseMessageDisposition.Error);

        return !preventFeatureActivityWhenError
            ? Limits.Any(l => l.LicenseFeatureId == LicenseKey.CoreLicenseFeatureId
                              && l.Disposition == LicenseMessageDisposition.Error)
            : true;
    }

    /// <summary>
    /// Wraps a failed key lookup as one core Error message, so IsCompliant is false. The key may be
    /// null; the stack then holds a single null entry, and both key properties return null.
    /// </summary>
    public static LicenseCheckResult InvalidLicense(string message, LicenseKey? invalidLicenseKey)
    {
        var licenseMessage = LicenseMessage
            .Error(LicenseKey.CoreLicenseFeatureId, message, false);
        return new LicenseCheckResult(new Stack<LicenseKey>(new[] { invalidLicenseKey! }),
            new[] { licenseMessage },
            Array.Empty<LicenseLimitStatus>(),
            Array.Empty<ILicenseFeature>());
    }

    /// <summary>
    /// Carries no keys and only an Information message, so IsCompliant is true while the
    /// installation is still being set up.
    /// </summary>
    public static LicenseCheckResult NotReadyForLicenseCheckYet()
    {
        var licenseMessage = LicenseMessage.Information(
            LicenseKey.CoreLicenseFeatureId,
            "Your CalvaDor is still being configured."
        );
        return new LicenseCheckResult(new Stack<LicenseKey>(Array.Empty<LicenseKey>()),
            new[] { licenseMessage },
            Array.Empty<LicenseLimitStatus>(),
            Array.Empty<ILicenseFeature>());
    }

    public LicenseLimitStatus? GetLimitStatusIfRelevant<TLimit>()
        where TLimit : LicenseLimit
    {
        // Returns null when no status holds a TLimit. SingleOrDefault throws if two or more
        // statuses hold one.
        return Limits.SingleOrDefault(l => l.Limit is TLimit);
    }

    public LicenseMessageDisposition GetWorstDisposition()
    {
        // Takes the largest enum value across messages and limits, so "worst" follows the enum's
        // declared order. With no messages and no limits, Max over an empty non-nullable sequence
        // throws InvalidOperationException.
        var worstSeverity = Messages.Select(m => m.Disposition)
            .Concat(Limits.Select(l => l.Disposition))
            .Max();

        return worstSeverity;
    }

    public bool HasErrors()
    {
        return GetWorstDisposition() == LicenseMessageDisposition.Error;
    }

    public bool HasWarnings()
    {
        // Compares only against the single worst disposition, so this is false whenever an Error
        // is also present; HasNotices works the same way.
        return GetWorstDisposition() == LicenseMessageDisposition.Warning;
    }

    public bool HasNotices()
    {
        return GetWorstDisposition() == LicenseMessageDisposition.Notice;
    }

    public string GetComplianceSummaryMessage(bool includeNonComplianceReason = true)
    {
        if (IsCompliant)
        {
            return "Your Octopus Deploy installation is compliant with your license. Happy deployments!";
        }

        // These lists gather Error and Warning texts from every feature, not only the core one.
        // Below, warnings are appended before errors.
        var errors = GetMessages(LicenseMessageDisposition.Error);
        var warnings = GetMessages(LicenseMessageDisposition.Warning);
        var soon = errors.Length == 0 ? " soon " : " ";
        var s = new StringBuilder($"Your Octopus Deploy installation is not compliant with your license. You will{soon}be prevented from performing certain activities until this is rectified.");
        if (includeNonComplianceReason)
        {
            s.AppendLine();
            s.AppendLine(warnings.NewLineSeparate());
            s.AppendLine(errors.NewLineSeparate());
        }

        return s.ToString();
    }

    // No dispositions? Return all.
    public string[] GetMessages(params LicenseMessageDisposition[] includeDispositions)
    {
        var dispositions = (includeDispositions != null && includeDispositions.Any())
            ? includeDispositions
            : AllLicenseMessageDispositions;

        // Message texts come first, then limit texts, and each group is sorted by disposition
        // descending on its own. So messages [Warning] and limits [Error] yield the warning text
        // before the error text. The empty array only seeds the Concat chain.
        var messages =
            Array.Empty<string>()
                .Concat(Messages
                    .Where(m => dispositions.Contains(m.Disposition))
                    .OrderByDescending(m => m.Disposition)
                    .Select(m => m.Message))
                .Concat(Limits
                    .Where(l => dispositions.Contains(l.Disposition))
                    .OrderByDescending(l => l.Disposition)
                    .Select(l => l.Message))
                .ToArray();

        return messages;
    }

    public int GetEffectiveNodeTaskLimit()
    {
        // The node limit and the cluster limit are the same value here.
        return GetEffectiveClusterTaskLimit();
    }

    public int GetEffectiveClusterTaskLimit()
    {
        // With no effective key, as InvalidLicense with a null key produces, this falls back to
        // LicenseLimit.UnlimitedValue.
        return EffectiveLicenseKey?.TaskLimit.EffectiveLimit ?? LicenseLimit.UnlimitedValue;
    }

    public RetentionLicenseLimit GetEffectiveRetentionLicenseLimit()
    {
        return EffectiveLicenseKey.RetentionLimit;
    }

    public RetentionPeriod GetEffectiveRetentionPeriod()
    {
        // A limited retention license becomes that many days. An unlimited one yields
        // RetentionPeriod.Default() rather than an unbounded period. The effective key is
        // dereferenced without a null check.
        var retentionLicenseLimit = EffectiveLicenseKey.RetentionLimit;
        if (!retentionLicenseLimit.IsUnlimited) return new RetentionPeriod(retentionLicenseLimit.EffectiveLimit, RetentionUnit.Days);
        return RetentionPeriod.Default();
    }

    public bool IsNodeTaskLimitControlledByLicense()
    {
        // Node-level control also needs a key that IsOctopusCloud() accepts. Cluster-level control
        // below needs only a task limit that isn't unlimited.
        return EffectiveLicenseKey != null
               && EffectiveLicenseKey.IsOctopusCloud()
               && !EffectiveLicenseKey.TaskLimit.IsUnlimited;
    }

    public bool IsClusterTaskLimitControlledByLicense()
    {
        return EffectiveLicenseKey != null
               && !EffectiveLicenseKey.TaskLimit.IsUnlimited;
    }

    public TaskLicenseLimit GetEffectiveTaskLicenseLimit()
    {
        return EffectiveLicenseKey.TaskLimit;
    }

    public override string ToString()
    {
        var message = new StringBuilder();
        message.AppendLine($"Is server compliant with license: {IsCompliant}");

        // The Aggregate calls append one line per message and then one per limit to the same
        // builder.
        Messages
            .Aggregate(message, (b, m) => b.AppendLine(m.ToString()));

        Limits
            .Aggregate(message, (b, l) => b.AppendLine(l.ToString()));

        return message.ToString();
    }

    public string GetSerialNumberHash()
    {
        var serialNumber = SerialNumber;
        // A blank or missing serial number yields null instead of a hash.
        return serialNumber.IsNullOrWhiteSpace()
            ? null
            : HashCalculator.Hash(serialNumber);
    }
}
