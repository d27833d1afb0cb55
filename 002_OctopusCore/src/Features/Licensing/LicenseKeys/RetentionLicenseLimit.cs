/*
 * Licence limit for retention with a public constructor; Parse passes no default, so a missing or
 * unparsable raw value gives unlimited.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class RetentionLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Retention";

        /// <summary>
        /// Empty holds a licensed limit of 0, set directly rather than interpreted.
        /// </summary>
        public static readonly RetentionLicenseLimit Empty = new RetentionLicenseLimit(null, 0);
        public static readonly RetentionLicenseLimit Unlimited = Parse(UnlimitedString);

        public RetentionLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
        }

        public override string DisplayName => Name;

        public static RetentionLicenseLimit Parse(string? rawLimit, string? rawOverrun = null)
        {
            return new RetentionLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun));
        }
    }
}
