/*
 * Empty message contract returned once a delete certificate command completes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class DeleteCertificateResponse
{
}
