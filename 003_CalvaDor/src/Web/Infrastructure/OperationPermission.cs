/*
 * Declares an empty class that has no members or behaviour.
 */
using Octopus.Core.Security.Permissions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure
{
    public class OperationPermission
    {}
}
