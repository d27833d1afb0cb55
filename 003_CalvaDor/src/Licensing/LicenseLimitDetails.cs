/*
 * Holds a license's edition name and its optional project, machine, user and node limits, where a
 * null limit means no limit. TryParse reads the limits from the root's child elements and derives
 * the edition from whether a numeric project limit was given. The two static instances supply
 * fixed free and trial limits.
 */
using System.Xml.Linq;

namespace CalvaDor.Licensing
{
    public class LicenseLimitDetails
    {
        /// <summary>
        /// The free edition allows 5 projects, 10 machines, 5 users and 1 node. The trial lifts the
        /// first three limits but keeps the single node.
        /// </summary>
        public static LicenseLimitDetails Free = new LicenseLimitDetails("free", 5, 10, 5, 1);
        public static LicenseLimitDetails Trial = new LicenseLimitDetails("trial", null, null, null, 1);

        public LicenseLimitDetails(string edition, int? projectLimit, int? machineLimit, int? userLimit, int? nodeLimit)
        {
            Edition = edition;
            ProjectLimit = projectLimit;
            MachineLimit = machineLimit;
            UserLimit = userLimit;
            NodeLimit = nodeLimit;
        }

        public string Edition { get; private set; }

        public int? ProjectLimit { get; private set; }

        public int? MachineLimit { get; private set; }

        public int? UserLimit { get; private set; }

        public int? NodeLimit { get; private set; }

        public static bool TryParse(string licenseText, out LicenseLimitDetails limits)
        {
            limits = null;
            if (string.IsNullOrWhiteSpace(licenseText))
                return false;

            // XDocument.Parse throws on malformed XML instead of returning false, so only empty or
            // whitespace text becomes a false result.
            var doc = XDocument.Parse(licenseText);
            if (doc.Root == null)
                return false;

            var projectLimit = GetLimitOrDefault(doc, "ProjectLimit");
            var machineLimit = GetLimitOrDefault(doc, "MachineLimit");
            var userLimit = GetLimitOrDefault(doc, "UserLimit");
            // A missing or non-numeric NodeLimit falls back to one node, while "Unlimited" still
            // yields null. The other three limits default to null, meaning no limit.
            var nodeLimit = GetLimitOrDefault(doc, "NodeLimit", 1);

            // A numeric ProjectLimit marks a "team" license; a missing, non-numeric or "Unlimited"
            // one makes it "enterprise".
            var edition = (projectLimit != null) ? "team" : "enterprise";

            limits = new LicenseLimitDetails(edition, projectLimit, machineLimit, userLimit, nodeLimit);
            return true;
        }

        static int? GetLimitOrDefault(XDocument details, string element, int? defaultValue = null)
        {
            var field = details.Root.Element(element);
            // The match is exact and case-sensitive, so "unlimited" falls through to int.TryParse,
            // fails, and returns the default.
            if (field != null && field.Value == "Unlimited")
                return null;
            int limit;
            if (field == null || int.TryParse(field.Value, out limit) == false)
                return defaultValue;
            return limit;
        }
    }
}
