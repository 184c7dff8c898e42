/*
 * Generic page of items, carrying its skip and take offsets, the overall total and the count
 * remaining after filtering; the parameterless constructor leaves Items null.
 */
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Results
{
    public class PagedItemsResult<TItem>
    {
        public PagedItemsResult()
        {
        }

        /// <summary>
        /// Stores each argument as given, with no checks between them.
        /// </summary>
        public PagedItemsResult(List<TItem> items, long skip, long take, long total, long filteredTotal)
        {
            Items = items;
            Skip = skip;
            Take = take;
            Total = total;
            FilteredTotal = filteredTotal;
        }

        public List<TItem> Items { get; set; }

        public long Skip { get; set; }

        public long Take { get; set; }

        public long Total { get; set; }

        public long FilteredTotal { get; set; }
    }
}
