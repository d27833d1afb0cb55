/*
 * Outcome choices for guidance: fail, retry or ignore.
 */
namespace CalvaDor.Orchestration.Deploy
{
    public enum GuidanceOutcome
    {
        Fail,
        Retry,
        Ignore
    }
}
