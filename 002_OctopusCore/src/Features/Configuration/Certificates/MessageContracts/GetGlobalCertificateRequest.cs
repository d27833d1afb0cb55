/*
 * Parameterless, system-scoped request for the global certificate configuration; its handler
 * supplies the fixed id.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Certificates.MessageContracts;

[MessageContract]
public class GetGlobalCertificateRequest : IRequest<GetGlobalCertificateRequest, GetGlobalCertificateResponse>, ISystemScoped
{
}
