/*
 * Model for a step that sends an email, with a recipient and subject.
 */
namespace Octopus.Portal.Models
{
    public class EmailStepModel : StepModel
    {
        public string To { get; set; }

        public string Subject { get; set; }
    }
}
