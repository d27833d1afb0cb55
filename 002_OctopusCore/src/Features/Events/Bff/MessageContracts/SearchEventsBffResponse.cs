/*
 * Returns one page of searched events as a plain array, each already mapped with its user details.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Events.Bff.MessageContracts;

[MessageContract]
public class SearchEventsBffResponse
{
    public SearchEventsBffResponse(EventResource[] events)
    {
        Events = events;
    }
    
    /// <summary>
    /// Never null when built by the handler; an empty page gives an empty array.
    /// </summary>
    [Required]
    public EventResource[] Events { get; set; }
}
