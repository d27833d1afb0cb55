/*
 * Lists the outcomes that a release creation attempt can report, from no action to failure.
 */
namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    enum ReleaseCreationResult
    {
        NoAction,
        NoPackagesReferenced,
        CreatedFirstRelease,
        CreatedNewRelease,
        ReleaseCreationFailed
    }
}
