namespace Octopus.Portal.Models
{
    public class ManualStepModel : StepModel
    {
        public string Instructions { get; set; }
    }
}
