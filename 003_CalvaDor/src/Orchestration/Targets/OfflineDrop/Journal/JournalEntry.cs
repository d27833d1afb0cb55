using System;
using System.Globalization;
using System.Xml.Linq;

namespace CalvaDor.Orchestration.Targets.OfflineDrop.Journal
{
    /// <summary>
    /// One deployment written to an offline drop folder, as kept in the folder's journal.xml: a
    /// Deployment element whose attributes hold the values. A value that is not known (an untenanted
    /// deployment has no tenant) is left out of the element and reads back as null.
    /// </summary>
    public class JournalEntry
    {
        public JournalEntry(string id,
            string environmentId,
            string tenantId,
            string projectId,
            string packageId,
            string packageVersion,
            string retentionPolicySet,
            DateTime installedOn,
            string droppedTo)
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
            : this((string)element.Attribute("Id"),
                (string)element.Attribute("EnvironmentId"),
                (string)element.Attribute("TenantId"),
                (string)element.Attribute("ProjectId"),
                (string)element.Attribute("PackageId"),
                (string)element.Attribute("PackageVersion"),
                (string)element.Attribute("RetentionPolicySet"),
                DateTime.Parse((string)element.Attribute("InstalledOn"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                (string)element.Attribute("DroppedTo"))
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

        public XElement ToXmlElement()
        {
            var element = new XElement("Deployment");
            Add(element, "Id", Id);
            Add(element, "EnvironmentId", EnvironmentId);
            Add(element, "TenantId", TenantId);
            Add(element, "ProjectId", ProjectId);
            Add(element, "PackageId", PackageId);
            Add(element, "PackageVersion", PackageVersion);
            Add(element, "RetentionPolicySet", RetentionPolicySet);
            Add(element, "InstalledOn", InstalledOn.ToString("o", CultureInfo.InvariantCulture));
            Add(element, "DroppedTo", DroppedTo);
            return element;
        }

        static void Add(XElement element, string name, string value)
        {
            if (value != null)
                element.SetAttributeValue(name, value);
        }
    }
}
