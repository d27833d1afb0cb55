using System.Windows.Forms;

namespace Octopus.Manager.Server.Shared.Dialogs
{
    /// <summary>
    /// Lets the user edit every property of an object (such as a connection string builder) in a
    /// property grid; the object is changed as the user edits it, and OK or Cancel is the result.
    /// </summary>
    public class PropertyDialog : Form
    {
        public PropertyDialog(string title, object target)
        {
            Text = title;
            Width = 480;
            Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = target };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(4) };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            Controls.Add(grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
