/*
 * A reference to an item by id and display name, with a flag for showing both, that converts to an
 * audit snapshot and to and from an export model, plus a list type for such references.
 */
using System.Collections.Generic;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [GenerateIExportable]
    [GenerateIAuditable]
    public partial class NamedReferenceItem : IExportable<NamedReferenceItem, NamedReferenceItemExport>, IAuditable<NamedReferenceItemAudit>
    {
        public NamedReferenceItem(string id, string displayName, bool displayIdAndName)
        {
            Id = id;
            DisplayName = displayName;
            DisplayIdAndName = displayIdAndName;
        }

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool DisplayIdAndName { get; set; }

        /// <summary>
        /// Copies the current field values into a new audit object, so later changes to this item
        /// do not alter the snapshot.
        /// </summary>
        public NamedReferenceItemAudit Audit()
        {
            return new NamedReferenceItemAudit(this);
        }

        /// <summary>
        /// Private, so Import is the way to build an item from its export form.
        /// </summary>
        NamedReferenceItem(NamedReferenceItemExport input)
        {
            Id = input.Id;
            DisplayName = input.DisplayName;
            DisplayIdAndName = input.DisplayIdAndName;
        }

        public static NamedReferenceItem Import(NamedReferenceItemExport other)
        {
            return new NamedReferenceItem(other);
        }

        /// <summary>
        /// Export and Import copy the same three fields, so an item survives the round trip with
        /// equal values.
        /// </summary>
        public NamedReferenceItemExport Export()
        {
            return new NamedReferenceItemExport(this);
        }
    }

    public class NamedReferenceItemAudit
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool DisplayIdAndName { get; set; }

        public NamedReferenceItemAudit(NamedReferenceItem input)
        {
            Id = input.Id;
            DisplayName = input.DisplayName;
            DisplayIdAndName = input.DisplayIdAndName;
        }
    }

    public class NamedReferenceItemCollection : List<NamedReferenceItem>
    {
        public NamedReferenceItemCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list in their order.
        /// </summary>
        public NamedReferenceItemCollection(IEnumerable<NamedReferenceItem> items) : base(items)
        {
        }
    }
}
