/*
 * Holds a built-in icon's id and colour, and supplies export, audit, deep cloning and value
 * equality for it. Export and Import convert to and from IconExport, Audit snapshots the icon into
 * IconAudit, and DeepClone goes through the protected copy constructor. Equals compares Id and
 * then Color, and GetHashCode hashes the same two fields, so equal icons hash alike.
 */
using System;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Icons
{
    [GenerateIExportable]
    [GenerateIAuditable]
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class Icon: IExportable<Icon, IconExport>, IAuditable<IconAudit>, IDeepCloneable<Icon>, IEquatable<Icon> 
    {
        public Icon(string id, string color)
        {
            Id = id;
            Color = color;
        }

        protected Icon(Icon source)
        {
            Id = source.Id;
            Color = source.Color;
        }

        private Icon(IconExport input)
        {
            // The ! operators take the export's nullable fields as they are, so a null Id or Color
            // passes through unchanged.
            Id = input.Id!;
            Color = input.Color!;
        }

        public string Id { get; set; }
        public string Color { get; set; }
       
        public IconAudit Audit()
        {
            return new IconAudit(this);
        }

        public virtual Icon DeepClone()
        {
            return new Icon(this);
        }

        public virtual bool Equals(Icon? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (Id != other.Id)
                return false;

            return Color == other.Color;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as Icon);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            // Null fields are skipped rather than added, so an Icon whose Id and Color are both
            // null still produces a hash.
            if (Id != null)
                hash.Add(Id);

            if (Color != null)
                hash.Add(Color);

            return hash.ToHashCode();
        }

        public static Icon Import(IconExport other)
        {
            return new Icon(other);
        }

        public IconExport Export()
        {
            return new IconExport(this);
        }
    }
}
