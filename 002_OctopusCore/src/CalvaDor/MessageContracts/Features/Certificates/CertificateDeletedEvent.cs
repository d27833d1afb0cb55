/*
 * Event carrying only the certificate's id, set once by its only constructor and read-only
 * afterwards.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Certificates;

/// <summary>
/// A certificate was deleted.
/// </summary>
[MessageContract]
public class CertificateDeletedEvent : IEvent
{
    public CertificateDeletedEvent(string id)
    {
        Id = id;
    }

    [Required]
    public string Id { get; }
}
