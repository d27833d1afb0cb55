/*
 * Form model for editing a step; IsExisting is true when Id holds non-whitespace text.
 */
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditStepModel
    {
        public ProjectResource Project { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsExisting
        {
            get { return !string.IsNullOrWhiteSpace(Id); }
        }
    }
}
