/*
 * Returns event categories as a required list. The public constructor replaces the list. The
 * protected one keeps the initializer's empty list, so EventCategories is non-null unless it is
 * set to null later.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventCategoriesResponse
    {
        [Required]
        public List<EventCategoryResource> EventCategories { get; set; } = new List<EventCategoryResource>();

        public GetEventCategoriesResponse(List<EventCategoryResource> eventCategories)
        {
            EventCategories = eventCategories;
        }

        protected GetEventCategoriesResponse() { }
    }
}
