/*
 * Data for a project's menu: the project, two permission flags and the active tab name.
 */
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Projects
{
    public class MenuViewModel
    {
        public ProjectResource Project { get; set; }
        public bool CanViewVariables { get; set; }
        public bool CanEditSettings { get; set; }

        public string CurrentTab { get; set; }
    }
}
