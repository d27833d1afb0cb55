/*
 * Holds a completion percentage and the estimated remaining time as text.
 */
namespace Octopus.Core.Resources;

public class TaskProgress
{
    public int ProgressPercentage { get; set; }
    public string EstimatedTimeRemaining { get; set; }
}
