/*
 * Carries no data; asks for the stored SMTP configuration, which comes back in
 * GetSmtpConfigurationResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Smtp.MessageContracts
{
    [MessageContract]
    public class GetSmtpConfigurationRequest : IRequest<GetSmtpConfigurationRequest, GetSmtpConfigurationResponse>, ISystemScoped
    {}
}
