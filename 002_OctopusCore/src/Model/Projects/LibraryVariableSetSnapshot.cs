/*
 * Pairs a library variable set id with the id of its variable set snapshot. Both are read-only
 * strings, so the deep clone just rebuilds the pair.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    public class LibraryVariableSetSnapshot : IDeepCloneable<LibraryVariableSetSnapshot>
    {
        public string LibraryVariableSetId { get; }
        public string VariableSetSnapshotId { get; }

        public LibraryVariableSetSnapshot(string libraryVariableSetId, string variableSetSnapshotId)
        {
            VariableSetSnapshotId = variableSetSnapshotId;
            LibraryVariableSetId = libraryVariableSetId;
        }

        public LibraryVariableSetSnapshot DeepClone()
        {
            return new LibraryVariableSetSnapshot(LibraryVariableSetId, VariableSetSnapshotId);
        }
    }
}
