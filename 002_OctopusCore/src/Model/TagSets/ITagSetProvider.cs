/*
 * Supplies the tag ids an owner entity uses, and that entity's name.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.TagSets
{
    public interface ITagSetProvider
    {
        IEnumerable<string> GetTagIds();
        string OwnerEntityName { get; }
    }
}
