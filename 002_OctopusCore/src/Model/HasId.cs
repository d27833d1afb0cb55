/*
 * Minimal IId implementation holding a settable string Id and a numeric RowNum.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public class HasId : IId
    {
        public string Id { get; set; }

        public long RowNum { get; set; }
    }
}
