/*
 * Four activity states; Pending is listed first, so it is value 0.
 */
namespace CalvaDor.Legacy.TaskOutput
{
    public enum LegacyActivityStatus
    {
        Pending,
        Running,
        Success,
        Failed
    }
}
