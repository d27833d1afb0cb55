/*
 * Holds one page of query results: the items on the page, how many were skipped before it, the
 * page size and the total count across all pages. All of these are fixed at construction. For
 * example, 20 skipped, a size of 10 and a total of 45 describe page 3 of 5.
 */
using System.Collections.Generic;

namespace Octopus.Portal.Models.Shared
{
    public class PagedResult<TResult>
    {
        private readonly IList<TResult> list;
        private readonly int skipped;
        private readonly int pageSize;
        private readonly int total;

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
