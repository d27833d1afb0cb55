/*
 * Model for a step that runs a script.
 */
namespace Octopus.Portal.Models
{
    public class ScriptStepModel : StepModel
    {
        public string Script { get; set; }

        /// <summary>
        /// Summaries of where the script runs, one string per destination.
        /// </summary>
        public string[] DestinationSummaries { get; set; }
    }
}
