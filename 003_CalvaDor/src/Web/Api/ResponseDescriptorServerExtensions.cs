/*
 * Extension for response descriptors that swaps any administrator-only restriction for a package
 * permission rule, returning what WithRule returns so calls can be chained.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api
{
    internal static class ResponseDescriptorServerExtensions
    {
        public static TDescriptor RequirePackagePermission<TDescriptor>(this TDescriptor descriptor, Permission permission, bool onlyRequirePermissionForAnyProject = false) where TDescriptor : IHaveRules<IAuthorizationRule>
        {
            // Removing AdministratorsOnlyRule first lets the package permission rule replace it,
            // rather than both rules having to pass.
            descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);
            return descriptor.WithRule(new PackagePermissionRequiredRule(permission, onlyRequirePermissionForAnyProject));
        }
    }
}
