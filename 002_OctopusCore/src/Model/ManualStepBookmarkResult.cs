/*
 * Outcome of a manual step bookmark, as bit flags 1, 4 and 8 (2 is skipped).
 */
namespace Octopus.Core.Model
{

    public enum ManualStepBookmarkResult
    {
        Pending = 1 << 0,
        Proceed = 1 << 2,
        Cancel = 1 << 3
    }
}
