/*
 * Maps DeletedSpace records with only the Id and Name columns.
 */
using Nevermore.Mapping;
using System.Linq.Expressions;
using DocumentFieldKeys = Octopus.Core.Support.Spaces.DocumentFieldKeys;

namespace Octopus.Core.Model.Spaces
{
    public class DeletedSpaceMap : DocumentMap<DeletedSpace>
    {
        public DeletedSpaceMap()
        {
            Column(s => s.Id);
            Column(s => s.Name);
        }
    }
}
