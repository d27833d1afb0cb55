/*
 * Typed identifier for project groups, built on a prefixed numeric tiny type with the prefix
 * "ProjectGroups-".
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    public class ProjectGroupId : PrefixedNumericStringTinyType, IIdTinyType
    {
        public ProjectGroupId(string value) : base(value, "ProjectGroups-")
        {
        }
    }
}
