using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

/// <summary>
/// Describes an event entry within Octopus, including messaging, user details, and other details.
/// </summary>
[MessageContract]
public class EventResource : Resource, IHaveSpaceResource
{
    /// <summary>
    /// A list of document Ids that are referenced in the event <see cref="Message"/>
    /// </summary>
    public ReferenceCollection RelatedDocumentIds { get; set; } = default!;

    /// <summary>
    /// The type of event
    /// </summary>
    public string Category { get; set; } = default!;

    /// <summary>
    /// The Id of the user
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// The username of the user
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// A plain bool, so when it is absent from input it reads as false rather than null.
    /// </summary>
    public bool IsService { get; set; }

    /// <summary>
    /// Optional, and null is allowed, so consumers must handle it being absent.
    /// </summary>
    public string? IdentityEstablishedWith { get; set; }

    /// <summary>
    /// Optional like the field above, and no format is enforced here.
    /// </summary>
    public string? UserAgent { get; set; }

    /// <summary>
    /// A timestamp representing when the event occured
    /// </summary>
    public DateTimeOffset Occurred { get; set; }

    /// <summary>
    /// A human-readable message describing the event
    /// </summary>
    public string Message { get; set; } = default!;

    /// <summary>
    /// An HTML-rendered version of the event message (for backwards compatibility)
    /// </summary>
    public string? MessageHtml { get; set; }

    /// <summary>
    /// Any references to documents in the message
    /// </summary>
    public List<EventReference> MessageReferences { get; set; } = default!;

    /// <summary>
    /// Any comments the user added while making the change
    /// </summary>
    public string? Comments { get; set; }

    /// <summary>
    /// Any additional details about the event
    /// </summary>
    public string? Details { get; set; }

    /// <summary>
    /// The result of the change
    /// </summary>
    public ChangeDetailsResource? ChangeDetails { get; set; }

    /// <summary>
    /// Optional and kept as a plain string, so no address format is checked here.
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// The type is non-nullable but set with default!, so a deserialized event is not guaranteed to
    /// carry a space.
    /// </summary>
    public SpaceId SpaceId { get; set; } = default!;
}
