/*
 * Wraps a sequence so that only its first displayExtent items are exposed, with MoreItems counting
 * the rest. Items is recomputed from the wrapped sequence on every read, and setting it replaces
 * that sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    public class SummaryView<T>
    {
        readonly int displayExtent;
        IEnumerable<T> items;

        protected SummaryView()
            : this(Array.Empty<T>())
        {
        }

        public SummaryView(IEnumerable<T> items)
            : this(items, int.MaxValue)
        {
        }

        public SummaryView(IEnumerable<T> items, int displayExtent)
        {
            this.displayExtent = displayExtent;
            this.items = items;
        }


        public T[] Items
        {
            get => items.Take(displayExtent).ToArray();
            set => items = value;
        }

        [Optional]
        public int? MoreItems
        {
            get
            {
                // Count() enumerates the sequence on each call. For example, seven items with an
                // extent of five give five Items and MoreItems of 2; with the default extent of
                // int.MaxValue, MoreItems is null.
                if (items.Count() <= displayExtent) return null;
                return items.Count() - displayExtent;
            }
        }
    }
}
