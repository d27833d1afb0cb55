/*
 * Licence limit for projects that also carries a CountDisabled flag; a missing or unparsable limit
 * means unlimited, since no default is given to InterpretLimitValue.
 */
using System.Xml.Linq;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class ProjectsLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Projects";

        public static readonly ProjectsLicenseLimit Empty = new ProjectsLicenseLimit(null, 0);
        public static readonly ProjectsLicenseLimit Unlimited = Parse(UnlimitedString);

        ProjectsLicenseLimit(string rawLimit, int limit, string? rawOverrun = null, int overrun = 0, bool countDisabled = false)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
            CountDisabled = countDisabled;
        }

        public override string DisplayName => Name;
        public bool CountDisabled { get; }

        public static ProjectsLicenseLimit Parse(string? rawLimit, string? rawOverrun = null, bool countDisabled = false)
        {
            return new ProjectsLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun), countDisabled);
        }

        /// <summary>
        /// Reads the ProjectLimit and ProjectLimitOverrun values and the CountDisabled attribute on
        /// ProjectLimit. The flag is true only when the attribute parses as the boolean true, so
        /// "yes" or a missing attribute gives false.
        /// </summary>
        public static ProjectsLicenseLimit ParseXml(XElement details)
        {
            var rawLimit = details.GetOptionalValue("ProjectLimit");
            var rawOverrun = details.GetOptionalValue("ProjectLimitOverrun");

            var countDisabled = bool.TryParse(details.GetOptionalAttributeValue("ProjectLimit", "CountDisabled"), out var isCountDisabled) && isCountDisabled;

            return new ProjectsLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun), countDisabled);
        }
    }
}
