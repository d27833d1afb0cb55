/*
 * Base fields shared by step edit posts. A step counts as existing when its Id is not null or
 * whitespace.
 */
using Octopus.Portal.Models.Projects;

namespace Octopus.Portal.Models.Steps
{
    public class EditStepPostModel
    {
        public ProjectModel Project { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }

        public bool IsExisting
        {
            get { return !string.IsNullOrWhiteSpace(Id); }
        }
    }
}
