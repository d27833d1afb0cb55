/*
 * Base display data shared by every step kind: id and descriptions.
 */
namespace Octopus.Portal.Models.Steps
{
    public abstract class StepModel
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string ShortDescription { get; set; }
    }
}
