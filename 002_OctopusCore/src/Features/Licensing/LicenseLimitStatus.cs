/*
 * Records how current usage compares with a license limit, together with a message and a severity.
 * Each of the four static factories fixes the disposition and forwards the rest to the public
 * constructor, moving the feature id from first argument to last. ToString renders all of it in
 * one line.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing
{
    public class LicenseLimitStatus
    {
        public LicenseLimitStatus(LicenseMessageDisposition disposition, LicenseLimit limit, int currentUsage, string message, LicenseFeatureId licenseFeatureId)
        {
            Disposition = disposition;
            Limit = limit;
            CurrentUsage = currentUsage;
            Message = message;
            LicenseFeatureId = licenseFeatureId;
        }

        public LicenseFeatureId LicenseFeatureId { get; }
        public LicenseMessageDisposition Disposition { get; }
        public LicenseLimit Limit { get; }
        public int CurrentUsage { get; }
        public string Message { get; }

        public static LicenseLimitStatus Information(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
        {
            return new(LicenseMessageDisposition.Information, limit, currentUsage, message, licenseFeatureId);
        }

        public static LicenseLimitStatus Notice(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
        {
            return new(LicenseMessageDisposition.Notice, limit, currentUsage, message, licenseFeatureId);
        }

        public static LicenseLimitStatus Warning(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
        {
            return new(LicenseMessageDisposition.Warning, limit, currentUsage, message, licenseFeatureId);
        }

        public static LicenseLimitStatus Error(LicenseFeatureId licenseFeatureId, LicenseLimit limit, int currentUsage, string message)
        {
            return new(LicenseMessageDisposition.Error, limit, currentUsage, message, licenseFeatureId);
        }

        /// <summary>
        /// Produces text shaped like "Warning: 8/&lt;limit description&gt; &lt;display name&gt;:
        /// &lt;message&gt;", printing "No message" when Message is null.
        /// </summary>
        public override string ToString()
        {
            return $"{Disposition}: {CurrentUsage}/{Limit.LicenseLimitDescription} {Limit.DisplayName}: {Message ?? "No message"}";
        }
    }
}
