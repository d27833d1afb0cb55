/*
 * Retention decisions for a release: delete or keep.
 */
namespace CalvaDor.Orchestration.Retention
{
    public enum ReleaseRetentionVerdict
    {
        Delete,
        Keep
    }
}
