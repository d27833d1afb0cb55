/*
 * Source of templated project values; Database 0 and Git 1 are pinned explicitly.
 */
namespace Octopus.Core.Model.Projects
{
    public enum TemplatedProjectValuesIdentifierType
    {
        Database = 0,
        Git = 1
    }
}
