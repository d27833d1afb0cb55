/*
 * Maps a CommunicationStyle value to its endpoint resource class through the
 * EndpointResourceAttribute on the enum member of the same name.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public static class EndpointResourceExtensions
    {
        public static Type GetEndpointResourceType(this CommunicationStyle communicationStyle)
        {
            // First throws when no member has the name ToString gives. FirstOrDefault gives null
            // when the member has no attribute.
            var attribute = typeof(CommunicationStyle)
                .GetMember(communicationStyle.ToString()).First()
                .GetCustomAttributes(typeof(EndpointResourceAttribute), false).FirstOrDefault();

            return attribute
                .Map(attributes => (EndpointResourceAttribute)attributes)
                .Map(attributes => attributes.EndpointResource);
        }
    }
}
