/*
 * Licence limit for deployment targets that can be narrowed to a list of target type ids and can
 * carry a CountDisabled flag. Limits come either from licence XML through ParseXml or from plain
 * values through Parse. Both leave a missing or unparsable limit as unlimited. AppliesToTarget
 * decides whether a given target type falls under this limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class TargetsLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Targets";

        public static readonly TargetsLicenseLimit Empty = new TargetsLicenseLimit(null, 0);
        /// <summary>
        /// Unlimited is built by parsing a small LicenseKey element whose MachineLimit is
        /// "Unlimited" and which has no types, so it applies to every target.
        /// </summary>
        public static readonly TargetsLicenseLimit Unlimited = ParseXml(
            new XElement("LicenseKey", new XElement("MachineLimit", UnlimitedString)));

        public TargetsLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0, IEnumerable<string>? targetTypes = null, bool countDisabled = false)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
            // The given types are copied into a new array; null becomes an empty one.
            TargetTypes = targetTypes != null ? targetTypes.ToArray() : Array.Empty<string>();
            CountDisabled = countDisabled;
        }

        public override string DisplayName => Name;
        public string[] TargetTypes { get; }
        public bool CountDisabled { get; }

        /// <summary>
        /// Type ids are compared ignoring case, so "abc" in the licence matches a target type id
        /// "ABC".
        /// </summary>
        public bool AppliesToTarget(DeploymentTargetType targetType)
        {
            // empty set means all
            return TargetTypes.Length == 0 || TargetTypes.Contains(targetType.Id, StringComparer.InvariantCultureIgnoreCase);
        }

        public static TargetsLicenseLimit ParseXml(XElement details)
        {
            var rawLimit = details.GetOptionalValue("MachineLimit");
            var rawOverrun = details.GetOptionalValue("MachineLimitOverrun");
            var rawTargetTypes = details.GetOptionalAttributeValue("MachineLimit", "Types");
            var countDisabled = bool.TryParse(details.GetOptionalAttributeValue("MachineLimit", "CountDisabled"), out var isCountDisabled) && isCountDisabled;
            var targetTypes = Array.Empty<string>();
            // The Types attribute is split on commas, with entries trimmed and empty ones dropped,
            // so " A, ,B " yields A and B.
            if (!string.IsNullOrEmpty(rawTargetTypes))
                targetTypes = rawTargetTypes.Split(TargetTypeSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            return new TargetsLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun), targetTypes, countDisabled);
        }

        public const string TargetTypeSeparator = ",";

        public static TargetsLicenseLimit Parse(string? rawLimit, string? rawOverrun = null, string[]? targetTypes = null, bool countDisabled = false)
        {
            return new TargetsLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun), targetTypes, countDisabled);
        }
    }
}
