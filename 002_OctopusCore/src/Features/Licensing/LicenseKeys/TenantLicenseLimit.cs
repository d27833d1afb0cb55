/*
 * Licence limit for tenants that also carries a CountDisabled flag. It can be built from raw
 * strings with Parse or from licence XML with ParseXml. Neither supplies a default, so a missing
 * limit is unlimited.
 */
using Octopus.Core.Util;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class TenantLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Tenants";

        public static readonly TenantLicenseLimit Empty = new TenantLicenseLimit(null, 0);
        public static readonly TenantLicenseLimit Unlimited = Parse(UnlimitedString);

        public TenantLicenseLimit(string? rawLicensedLimit, int licensedLimit, string? rawOverrun = null, int overrun = 0, bool countDisabled = false)
            : base(rawLicensedLimit, licensedLimit, rawOverrun, overrun)
        {
            CountDisabled = countDisabled;
        }

        public override string DisplayName => Name;
        public bool CountDisabled { get; }

        public static TenantLicenseLimit Parse(string? rawLimit, string? rawOverrun = null, bool countDisabled = false)
        {
            return new TenantLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun), countDisabled);
        }

        /// <summary>
        /// Reads TenantLimit, TenantLimitOverrun and the CountDisabled attribute on TenantLimit;
        /// the flag is set only when that attribute parses as true, and any other text leaves it
        /// false.
        /// </summary>
        public static TenantLicenseLimit ParseXml(System.Xml.Linq.XElement details)
        {
            var value = details.GetOptionalValue("TenantLimit");
            var overRunValue = details.GetOptionalValue("TenantLimitOverrun");

            var countDisabled = bool.TryParse(details.GetOptionalAttributeValue("TenantLimit", "CountDisabled"), out var isCountDisabled) && isCountDisabled;

            return new TenantLicenseLimit(value, InterpretLimitValue(value), overRunValue, InterpretLimitOverrunValue(overRunValue), countDisabled);
        }
    }
}
