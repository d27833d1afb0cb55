/*
 * Carries a license-related message with a severity, the feature it concerns, an optional message
 * policy and a flag saying whether it should also appear in task logs. The constructor is private,
 * so instances come only from the four factories. They differ only in the disposition they fix,
 * with task-log inclusion defaulting to false and the policy to null.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing
{
    public class LicenseMessage
    {
        /// <summary>
        /// The parameter order here differs from the factories, which take the feature id first, so
        /// keep both in step when adding fields.
        /// </summary>
        LicenseMessage(LicenseMessageDisposition disposition, string message, bool includeInTaskLogs, LicenseFeatureId licenseFeatureId, LicenseMessagePolicy? licenseMessagePolicy)
        {
            Disposition = disposition;
            Message = message;
            IncludeInTaskLogs = includeInTaskLogs;
            LicenseFeatureId = licenseFeatureId;
            MessagePolicy = licenseMessagePolicy;
        }

        public LicenseFeatureId LicenseFeatureId { get; }
        public LicenseMessageDisposition Disposition { get; }
        public string Message { get; }
        public LicenseMessagePolicy? MessagePolicy { get; }
        public bool IncludeInTaskLogs { get; }

        public static LicenseMessage Information(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
        {
            return new LicenseMessage(LicenseMessageDisposition.Information, message, includeInTaskLogs, licenseFeatureId, messagePolicy);
        }

        public static LicenseMessage Notice(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
        {
            return new LicenseMessage(LicenseMessageDisposition.Notice, message, includeInTaskLogs, licenseFeatureId, messagePolicy);
        }

        public static LicenseMessage Warning(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
        {
            return new LicenseMessage(LicenseMessageDisposition.Warning, message, includeInTaskLogs, licenseFeatureId, messagePolicy);
        }

        public static LicenseMessage Error(LicenseFeatureId licenseFeatureId, string message, bool includeInTaskLogs = false, LicenseMessagePolicy? messagePolicy = null)
        {
            return new LicenseMessage(LicenseMessageDisposition.Error, message, includeInTaskLogs, licenseFeatureId, messagePolicy);
        }

        /// <summary>
        /// Unlike LicenseLimitStatus, a null Message prints as empty here rather than as
        /// placeholder text.
        /// </summary>
        public override string ToString()
        {
            return $"{Disposition}: {Message}";
        }
    }
}
