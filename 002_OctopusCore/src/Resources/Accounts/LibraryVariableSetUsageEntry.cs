namespace Octopus.Core.Resources.Accounts
{
    /// <summary>
    /// Represents a single usage of a resource in a Library Variable Set
    /// </summary>
    public class LibraryVariableSetUsageEntry
    {
        /// <summary>
        /// Id of the Library Variable Set where the resource is being consumed from
        /// </summary>
        public string LibraryVariableSetId { get; set; }

        /// <summary>
        /// Name of the Library Variable Set where the resource is being consumed from
        /// </summary>
        public string LibraryVariableSetName { get; set; }
    }
}
