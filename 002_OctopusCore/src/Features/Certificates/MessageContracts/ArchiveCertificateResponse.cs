/*
 * Empty message contract returned when an archive certificate command completes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class ArchiveCertificateResponse { }
