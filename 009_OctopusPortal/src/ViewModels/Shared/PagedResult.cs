/*
 * Holds one page of results together with the number of items skipped before it, the page size and
 * the overall total. All four values are fixed when the object is built, and nothing here checks
 * that they agree with each other.
 */
using System.Collections.Generic;

namespace Octopus.Portal.ViewModels.Shared
{
    public class PagedResult<TResult>
    {
        readonly IList<TResult> list;
        readonly int skipped;
        readonly int pageSize;
        readonly int total;

        public PagedResult(IList<TResult> list, int skipped, int pageSize, int total)
        {
            this.list = list;
            this.skipped = skipped;
            this.pageSize = pageSize;
            this.total = total;
        }

        public IList<TResult> List
        {
            get { return list; }
        }

        public int Skipped
        {
            get { return skipped; }
        }

        public int PageSize
        {
            get { return pageSize; }
        }

        public int Total
        {
            get { return total; }
        }
    }
}
