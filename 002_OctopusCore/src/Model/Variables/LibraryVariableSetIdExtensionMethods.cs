/*
 * Converts a raw id string into a LibraryVariableSetId with extension syntax.
 */
namespace Octopus.Core.Model.Variables
{
    public static class LibraryVariableSetIdExtensionMethods
    {
        public static LibraryVariableSetId ToLibraryVariableSetId(this string value) => new LibraryVariableSetId(value);
    }
}
