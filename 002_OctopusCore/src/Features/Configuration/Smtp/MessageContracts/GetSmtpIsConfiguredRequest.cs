/*
 * Carries no data; asks whether SMTP is configured, which comes back in
 * GetSmtpIsConfiguredResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Smtp.MessageContracts
{
    [MessageContract]
    public class GetSmtpIsConfiguredRequest : IRequest<GetSmtpIsConfiguredRequest, GetSmtpIsConfiguredResponse>, ISystemScoped
    {}
}
