/*
 * Licence limit for nodes, built only through Parse or the static presets because the constructor
 * is private; a missing or unparsable raw value falls back to one node.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class NodesLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Nodes";

        /// <summary>
        /// Empty passes 0 straight to the constructor, so its LicensedLimit is 0, whereas
        /// Parse("0") would give unlimited.
        /// </summary>
        public static readonly NodesLicenseLimit Empty = new NodesLicenseLimit(null, 0);
        public static readonly NodesLicenseLimit Default = Parse(DefaultNodesLimit.ToString());
        public static readonly NodesLicenseLimit Unlimited = Parse(UnlimitedString);

        private const int DefaultNodesLimit = 1;

        NodesLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
        }

        public override string DisplayName => Name;

        public static NodesLicenseLimit Parse(string? rawLimit, string? rawOverrun = null)
        {
            return new NodesLicenseLimit(rawLimit, InterpretLimitValue(rawLimit, DefaultNodesLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun));
        }
    }
}
