/*
 * Adapts the resource mapper to IUserMapper: MapToResource converts a user into a UserResource
 * using ResourceMapperMode.Secrets and returns it as a plain object.
 */
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web
{
    public class UserMapper : IUserMapper
    {
        private readonly IResourceMapper resourceMapper;

        public UserMapper(IResourceMapper resourceMapper)
        {
            this.resourceMapper = resourceMapper;
        }

        public object MapToResource(IUser user)
        {
            return resourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.Secrets);
        }
    }
}
