/*
 * One key column of an index: its name and whether it sorts descending.
 */
namespace Octopus.Core.RelationalStorage.Indexes
{
    public class KeyColumn
    {
        [Order] public string Name { get; set; }
        [Order] public bool IsDescending { get; set; }
    }
}
