/*
 * Adds the slug and a step flag to the project form.
 */
namespace Octopus.Portal.Models.Projects
{
    public class EditProjectViewModel : EditProjectPostModel
    {
        public string Slug { get; set; }
        public bool HasSteps { get; set; }
    }
}
