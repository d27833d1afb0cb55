/*
 * Carries no data, since asking for the features configuration needs no parameters;
 * GetFeaturesConfigurationResponse is its reply.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts
{
    [MessageContract]
    public class GetFeaturesConfigurationRequest : IRequest<GetFeaturesConfigurationRequest, GetFeaturesConfigurationResponse>,
                                                   ISystemScoped
    {

    }
}
