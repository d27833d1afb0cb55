/*
 * Shared id and name for all step models.
 */
namespace Octopus.Portal.Models
{
    public abstract class StepModel
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
