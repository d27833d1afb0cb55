/*
 * Licence limit for spaces with presets for one, three and unlimited; Parse falls back to one
 * space when the raw value is missing or not a number.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class SpacesLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Spaces";

        /// <summary>
        /// Empty bypasses InterpretLimitValue, so it keeps 0 as its limit instead of becoming
        /// unlimited.
        /// </summary>
        public static readonly SpacesLicenseLimit Empty = new SpacesLicenseLimit(null, 0);
        public static readonly SpacesLicenseLimit One = Parse(DefaultSpacesLimit.ToString());
        public static readonly SpacesLicenseLimit Three = Parse(3.ToString());
        public static readonly SpacesLicenseLimit Unlimited = Parse(UnlimitedString);

        private const int DefaultSpacesLimit = 1;

        SpacesLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
        }

        public override string DisplayName => Name;

        public static SpacesLicenseLimit Parse(string? rawLimit, string? rawOverrun = null)
        {
            return new SpacesLicenseLimit(rawLimit, InterpretLimitValue(rawLimit, DefaultSpacesLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun));
        }
    }
}
