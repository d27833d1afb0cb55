namespace Octopus.Core.Model.EventRetentionRun;

/// <summary>
/// Completed moves on to the next time frame, while CompletedWithMoreBatches processes the same
/// frame again at once. Failed and Skipped are not errors for the run: Failed is logged as a
/// warning, and Skipped is what other nodes see while one node holds the lease.
/// </summary>
public enum EventRetentionRunResult
{
    /// <summary>
    /// The current batch was the last batch to process and the retention time frame
    /// has now caught up. For the time frame defined by a run, no more events qualify
    /// for deletion.
    ///
    /// Only after a time frame has been completed will the retention management process move
    /// onto the next time frame. Depending on the retention policy, this will be either one
    /// hour later, one day later, or seven days later.
    /// </summary>
    Completed,
    
    /// <summary>
    /// Is returned to the calling code when a batch is processed but there are still events
    /// to be deleted within the time frame. The same time frame will be processed again
    /// immediately to allow further batches to be deleted. 
    /// </summary>
    CompletedWithMoreBatches,

    /// <summary>
    /// Signifies that something failed while attempting to process this step. This could be due
    /// to a timeout error or some such failure. In the early production versions, there are
    /// going to be a lot of things to run out to missing indexes or missing events per retention
    /// policy, so these will be shown as a Warning in the log.
    /// </summary>
    Failed,

    /// <summary>
    /// This step was skipped for one reason or another. For example, some steps only run on the
    /// modelling licence or if a specific feture flag is enabled or disabled. In modelling mode or
    /// in multiple node mode, only one node will run at a time, and it will held a lease on that.
    /// Other nodes would skip the processing and see this status.
    /// </summary>
    Skipped,
}
