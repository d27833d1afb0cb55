/*
 * Defines the request and response for permission descriptions. The request has no fields and is
 * system-scoped. The response holds a required map from each permission to its description.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Security.Roles;

namespace Octopus.Core.Features.Permissions.MessageContracts
{
    [MessageContract]
    public class GetPermissionDescriptionsRequest : IRequest<GetPermissionDescriptionsRequest, GetPermissionDescriptionsResponse>, ISystemScoped
    {
    }

    [MessageContract]
    public class GetPermissionDescriptionsResponse
    {
        /// <summary>
        /// Leaves Descriptions null; it exists for construction without arguments, such as by a
        /// serializer or a derived type.
        /// </summary>
        protected GetPermissionDescriptionsResponse() { }

        public GetPermissionDescriptionsResponse(Dictionary<Permission, PermissionDescription> descriptions)
        {
            Descriptions = descriptions;
        }
        
        [Required]
        public Dictionary<Permission, PermissionDescription> Descriptions { get; set; }
    }
}
