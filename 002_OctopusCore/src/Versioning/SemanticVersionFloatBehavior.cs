/*
 * Eleven version floating modes; None, value 0, is the default.
 */
namespace Octopus.Core.Versioning;

public enum SemanticVersionFloatBehavior
{
    None,
    Prerelease,
    Revision,
    Patch,
    Minor,
    Major,
    AbsoluteLatest,
    PrereleaseRevision,
    PrereleasePatch,
    PrereleaseMinor,
    PrereleaseMajor
}
