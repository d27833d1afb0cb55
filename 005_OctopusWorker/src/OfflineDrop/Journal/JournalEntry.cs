using System;
using System.Globalization;
using System.Xml.Linq;

namespace Octopus.Worker.OfflineDrop.Journal
{
    /// <summary>
    /// One installation recorded in the offline drop's journal.xml: a Deployment element whose
    /// attributes hold the values, read back with <see cref="JournalEntry(XElement)"/>.
    /// </summary>
    public class JournalEntry
    {
        public JournalEntry(string id, string environmentId, string tenantId, string projectId, string packageId, string packageVersion, string retentionPolicySet, DateTime installedOn, string droppedTo)
        {
            Id = id;
            EnvironmentId = environmentId;
            TenantId = tenantId;
            ProjectId = projectId;
            PackageId = packageId;
            PackageVersion = packageVersion;
            RetentionPolicySet = retentionPolicySet;
            InstalledOn = installedOn;
            DroppedTo = droppedTo;
        }

        public JournalEntry(XElement element)
            : this(
                Read(element, "Id"),
                Read(element, "EnvironmentId"),
                Read(element, "TenantId"),
                Read(element, "ProjectId"),
                Read(element, "PackageId"),
                Read(element, "PackageVersion"),
                Read(element, "RetentionPolicySet"),
                ReadDate(element, "InstalledOn"),
                Read(element, "DroppedTo"))
        {
        }

        public string Id { get; }
        public string EnvironmentId { get; }
        public string TenantId { get; }
        public string ProjectId { get; }
        public string PackageId { get; }
        public string PackageVersion { get; }
        public string RetentionPolicySet { get; }
        public DateTime InstalledOn { get; }
        public string DroppedTo { get; }

        /// <summary>
        /// Attributes whose value is null are left out; the date is written in the round-trip
        /// format so it reads back unchanged.
        /// </summary>
        public XElement ToXmlElement()
        {
            return new XElement("Deployment",
                new XAttribute("Id", Id ?? string.Empty),
                Attribute("EnvironmentId", EnvironmentId),
                Attribute("TenantId", TenantId),
                Attribute("ProjectId", ProjectId),
                Attribute("PackageId", PackageId),
                Attribute("PackageVersion", PackageVersion),
                Attribute("RetentionPolicySet", RetentionPolicySet),
                new XAttribute("InstalledOn", InstalledOn.ToString("o", CultureInfo.InvariantCulture)),
                Attribute("DroppedTo", DroppedTo));
        }

        static XAttribute Attribute(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        static string Read(XElement element, string name)
        {
            return element.Attribute(name)?.Value;
        }

        static DateTime ReadDate(XElement element, string name)
        {
            var value = Read(element, name);
            return value == null ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
