/*
 * Pairs a library variable set id with the id of its variable set snapshot; the setters are
 * private, so the values come only from the constructor.
 */
namespace Octopus.Core.Model.Variables
{
    public class LibraryVariableSetSnapshot
    {
        public LibraryVariableSetSnapshot(string libraryVariableSetId, string variableSetSnapshotId)
        {
            VariableSetSnapshotId = variableSetSnapshotId;
            LibraryVariableSetId = libraryVariableSetId;
        }

        public string LibraryVariableSetId { get; private set; }
        public string VariableSetSnapshotId { get; private set; }
    }
}
