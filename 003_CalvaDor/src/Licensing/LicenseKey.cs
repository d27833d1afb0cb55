using System;
using System.Linq;

namespace CalvaDor.Licensing
{
    public class LicenseKey
    {
        /// <summary>
        /// Shared instance with no dates, so IsTrial is false and the limits below apply; it is a
        /// public mutable field, so a change to one of its properties reaches every caller that
        /// gets Free.
        /// </summary>
        public static LicenseKey Free = new LicenseKey
        {
            ProjectLimit = 5,
            MachineLimit = 10,
            UserLimit = 5,
        };

        public LicenseKey()
        {
            // Every key allows at least one node unless a parsed value overrides it; Free and
            // Trial keys keep this default.
            NodeLimit = 1;
        }

        public string LicenseKeyString { get; set; }

        /// <summary>
        /// Maximum number of non-trial projects that can exist in the Octopus installation
        /// after the license expires.
        /// </summary>
        public int? ProjectLimit { get; set; }

        /// <summary>
        /// Maximum number of non-trial machines that can exist in the Octopus installation
        /// after the license expires.
        /// </summary>
        public int? MachineLimit { get; set; }

        /// <summary>
        /// Maximum number of users that can exist in the Octopus installation.
        /// </summary>
        public int? UserLimit { get; set; }

        /// <summary>
        /// Maximum number of nodes in a High Availability Octopus installation.
        /// </summary>
        public int NodeLimit { get; set; }

        /// <summary>
        /// License is valid to use until this date.
        /// </summary>
        public DateTimeOffset? ValidTo { get; set; }

        /// <summary>
        /// License is valid on or after this date.
        /// </summary>
        public DateTimeOffset? ValidFrom { get; set; }

        /// <summary>
        /// The [Maintenance] component of the license will no longer grant usage after this date.
        /// </summary>
        public DateTimeOffset? MaintenanceExpires { get; set; }

        /// <summary>
        /// Maximum version to be used with this license.
        ///
        /// For purposes other than maintenance, or if this value is null, version is ignored.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Returns true if this license has an expiry
        /// </summary>
        public bool IsTrial()
        {
            // A key counts as a trial purely because ValidTo is set, not because of any limit.
            return ValidTo.HasValue;
        }

        /// <summary>
        /// Returns true if the license file is too old for this server versio.
        /// </summary>
        public bool IsObsoleteVersionThatMustUpgrade()
        {
            // A null Version never counts as obsolete; only a major version below 2 does.
            return Version != null && Version.Major < 2;
        }

        /// <summary>
        /// Returns true if the license is a trial and it expired 2 or more days ago.
        /// </summary>
        public bool IsTrialExpired(DateTimeOffset now)
        {
            // Null ValidTo yields a null difference, and null <= -2 is false, so keys without
            // ValidTo never expire here. There is a two-day grace: ValidTo of the 1st gives -1 on
            // the 2nd (not expired) and -2 on the 3rd (expired).
            return (ValidTo - now)?.TotalDays <= -2;
        }

        /// <summary>
        /// Given the details of the license and the user installation, determines the maximum server version
        /// that should be allowed to run
        /// </summary>
        public DateTimeOffset? LicensedForReleasesUntil => MaintenanceExpires ?? ValidFrom?.AddYears(1);

        /// <summary>
        /// Trial keys get no limits and keep NodeLimit at 1.
        /// </summary>
        public static LicenseKey Trial(DateTime expiry)
        {
            return new LicenseKey
            {
                ValidTo = expiry
            };
        }

        public static LicenseKey Parse(string licenseText)
        {
            // An empty or whitespace license text falls back to the shared Free key rather than
            // failing.
            if (string.IsNullOrWhiteSpace(licenseText))
                return Free;

            // Malformed XML throws from XDocument.Parse; it is not turned into Free.
            var doc = System.Xml.Linq.XDocument.Parse(licenseText);
            if (doc.Root == null)
                return Free;

            // LicenseKey, ValidFrom and Version must be present or an ArgumentException is thrown;
            // an empty ValidFrom or Version still fails when parsed.
            var key = GetRequired(doc, "LicenseKey");

            // Dates go through DateTime.Parse with the current culture. An absent limit element
            // becomes null, meaning unlimited, the same as the literal "Unlimited".
            var result = new LicenseKey
            {
                LicenseKeyString = key,
                ValidFrom = DateTime.Parse(GetRequired(doc, "ValidFrom")),
                ValidTo = GetOptional(doc, "ValidTo") is string validTo && !string.IsNullOrEmpty(validTo) ? DateTime.Parse(validTo) : (DateTime?)null,
                MaintenanceExpires = GetOptional(doc, "MaintenanceExpires") is string maintenanceExpires && !string.IsNullOrEmpty(maintenanceExpires) ? DateTime.Parse(maintenanceExpires) : (DateTime?)null,
                Version = System.Version.Parse(GetRequired(doc, "Version")),
                MachineLimit = GetLimitOrDefault(doc, "MachineLimit"),
                ProjectLimit = GetLimitOrDefault(doc, "ProjectLimit"),
                UserLimit = GetLimitOrDefault(doc, "UserLimit"),
                NodeLimit = GetLimitOrDefault(doc, "NodeLimit", 1) ?? 1,
            };

            return result;
        }

        static int? GetLimitOrDefault(System.Xml.Linq.XDocument details, string element, int? defaultValue = null)
        {
            var limit = details.Root?.Element(element);
            // "Unlimited" maps to null even when a default is given, so NodeLimit falls back to 1
            // through the ?? below.
            if (limit?.Value == "Unlimited")
                return null;
            // Text that is not an integer is treated like an absent element and takes the default
            // rather than throwing.
            return limit == null || !int.TryParse(limit.Value, out var value) ? defaultValue : value;
        }

        static string GetRequired(System.Xml.Linq.XDocument details, string element)
        {
            var elementNode = details.Root?.Element(element);
            if (elementNode == null)
                throw new ArgumentException("The license file does not contain the required field: " + element);

            return elementNode.Value;
        }

        static string GetOptional(System.Xml.Linq.XDocument details, string element)
        {
            return details.Root?.Element(element)?.Value;
        }

        /// <summary>
        /// Returns the theoretical maximum number of things an Octopus instance with this
        /// license could have. For example, if 5 machines are allowed, and 8 projects are allowed,
        /// and 100 users are allowed, this method will return 113.
        ///
        /// Returns null if there are no limits for any of projects/machines/users.
        /// </summary>
        public int? MaxAllowableThings()
        {
            // Zero or negative limits are dropped along with nulls, so a key with every limit at 0
            // returns null, as unlimited keys do.
            var limits = new[]
            {
                ProjectLimit,
                MachineLimit,
                UserLimit,
            }.Where(l => l != null && l > 0).ToList();

            if (limits.Count == 0)
                return null;

            // A null limit is counted as the largest positive limit. For example projects 5,
            // machines null, users 100 gives 5 + 100 + 100 = 205.
            var projects = ProjectLimit ?? limits.Max() ?? 0;
            var machines = MachineLimit ?? limits.Max() ?? 0;
            var users = UserLimit ?? limits.Max() ?? 0;

            return projects + machines + users;
        }
    }
}
