/*
 * Wraps the rule an action needs: no check, system runner only, or one supplied Permission, built
 * only through the three static factories because both constructors are private. MatchType picks
 * one of three handlers by that rule, and both IsAuthorized overloads use it to allow
 * unconditionally, ask the principal whether it is the system runner, or hand the Permission to
 * the caller's validate function.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Resources
{
    public class PermissionValidator : IValidatePermission
    {
        enum PermissionType
        {
            None,
            RunSystem,
            Supplied
        };

        /// <summary>
        /// Only this constructor sets Supplied, and it also sets Permission, so a Supplied
        /// validator from the factories always has one.
        /// </summary>
        PermissionValidator(Permission permission)
        {
            Permission = permission;
            conventionType = PermissionType.Supplied;
        }

        /// <summary>
        /// Leaves Permission null; used for the None and RunSystem cases.
        /// </summary>
        PermissionValidator(PermissionType sc)
        {
            conventionType = sc;
        }

        public Permission? Permission { get; }

        /// <summary>
        /// Gives "None", "RunSystem" or the permission's own name.
        /// </summary>
        public override string ToString()
        {
            return MatchType(
                () => PermissionType.None.ToString(),
                () => PermissionType.RunSystem.ToString(),
                p => p.ToString());
        }

        public static PermissionValidator FromPermission(Permission permission)
        {
            return new PermissionValidator(permission);
        }

        public static PermissionValidator OnlySystemCanPerformAction()
        {
            return new PermissionValidator(PermissionType.RunSystem);
        }

        public static PermissionValidator Unrestricted()
        {
            return new PermissionValidator(PermissionType.None);
        }

        readonly PermissionType conventionType;

        public CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult IsAuthorized(ISinglePartitionPrincipal principal, Func<Permission, CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult> validate)
        {
            // IsSystemRunner is passed uncalled and runs only in the RunSystem case.
            return MatchType(
                () => new CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult(true),
                principal.IsSystemRunner,
                validate);
        }

        public T IsAuthorized<T>(ISinglePartitionPrincipal principal, Func<Permission, T> validate, Func<CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult, T> convertResult)
        {
            // convertResult wraps only the None and RunSystem outcomes; in the Supplied case the T
            // from validate is returned as is.
            return MatchType(
                () => convertResult(new CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult(true)),
                () => convertResult(principal.IsSystemRunner()),
                validate);
        }

        public T MatchType<T>(Func<T> noneHandler, Func<T> runSystemHandler, Func<Permission, T> permissionHandler)
        {
            switch (conventionType)
            {
                case PermissionType.None:
                    return noneHandler();

                case PermissionType.RunSystem:
                    return runSystemHandler();

                case PermissionType.Supplied:
                    // Guards a Supplied validator without a Permission, which the factories never
                    // create.
                    if (!Permission.HasValue)
                        throw new Exception("This PermissionValidator is expected to have a Permission but it does not");

                    return permissionHandler(Permission.Value);

                default:
                    throw new ArgumentOutOfRangeException("conventionType");
            }
        }

        public Permission GetPermission()
        {
            // Throws for validators made by Unrestricted or OnlySystemCanPerformAction, which
            // carry no Permission.
            if (Permission == null) throw new Exception("This PermissionValidator is expected to have a Permission but it does not");

            return Permission.Value;
        }
    }
}
