/*
 * View data for a manual deployment step bookmark: the step, its instructions and the notes,
 * outcome flags, user and post target that the view needs.
 */
namespace Octopus.Portal.ViewModels.Deployments
{
    public class ManualStepBookmarkModel
    {
        public string StepId { get; set; }
        public string Name { get; set; }
        public string Instructions { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Proceeded and Failed are separate flags, so nothing here stops both being set.
        /// </summary>
        public bool Proceeded { get; set; }
        public bool Failed { get; set; }
        public string PostTo { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// The user's id and display name are stored side by side.
        /// </summary>
        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
    }
}
