/*
 * Plain data shapes for variable names: an entry pairs a name with its description, and a group
 * collects entries under a heading.
 */
namespace Octopus.Portal.Areas.Api.Models
{
    public class VariableNameEntry
    {
        public string Description { get; set; }
        public string Name { get; set; }
    }

    public class VariableNameGroup
    {
        public string Group { get; set; }
        public System.Collections.Generic.IList<VariableNameEntry> Variables { get; set; }
    }
}
