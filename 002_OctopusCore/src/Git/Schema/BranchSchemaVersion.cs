/*
 * Holds a single integer schema version number for a branch.
 */
namespace Octopus.Core.Git.Schema
{
    public class BranchSchemaVersion
    {
        public int Version { get; set; }
    }
}
