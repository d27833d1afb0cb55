// Stand-in for the Tulpep.ActiveDirectoryObjectPicker library (outside code that no registry here serves): written from this program's calls.
// Plain stand-in: the real dialog is the operating system's directory object picker, which is not rebuilt.
// This dialog shows nothing and answers Cancel, so the caller keeps the account it has.
using System.ComponentModel;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
    /// <summary>Kinds of directory objects the picker may offer.</summary>
    [Flags]
    public enum ObjectTypes
    {
        None = 0,
        Users = 1,
        Groups = 2,
        Computers = 4,
        All = Users | Groups | Computers
    }

    /// <summary>Where the picker may look for objects.</summary>
    [Flags]
    public enum Locations
    {
        None = 0,
        LocalComputer = 1,
        JoinedDomain = 2,
        GlobalCatalog = 4,
        All = LocalComputer | JoinedDomain | GlobalCatalog
    }

    /// <summary>An object the user picked: its directory path (e.g. WinNT://DOMAIN/user).</summary>
    public class DirectoryObject
    {
        public DirectoryObject(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
    }

    public class DirectoryObjectPickerDialog : CommonDialog
    {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ObjectTypes AllowedObjectTypes { get; set; } = ObjectTypes.All;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ObjectTypes DefaultObjectTypes { get; set; } = ObjectTypes.All;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Locations AllowedLocations { get; set; } = Locations.All;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Locations DefaultLocations { get; set; } = Locations.None;

        /// <summary>The picked object; null until the dialog answers OK.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DirectoryObject? SelectedObject { get; private set; }

        public override void Reset()
        {
            AllowedObjectTypes = ObjectTypes.All;
            DefaultObjectTypes = ObjectTypes.All;
            AllowedLocations = Locations.All;
            DefaultLocations = Locations.None;
            SelectedObject = null;
        }

        /// <summary>No picker to show: the dialog is cancelled.</summary>
        protected override bool RunDialog(IntPtr hwndOwner)
        {
            SelectedObject = null;
            return false;
        }
    }
}
