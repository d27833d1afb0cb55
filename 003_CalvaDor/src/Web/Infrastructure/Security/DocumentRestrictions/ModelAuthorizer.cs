/*
 * Checks a principal's permission against a document's scoped values for read, sensitive read,
 * modify, delete and create. Each public method hands a lambda to ValidateAuthorizedForModel. That
 * method skips validation for Permission.None, runs the lambda against a lazily built
 * RestrictionValidation and converts the AuthorizationResult into Allow or a Veto. Plain read uses
 * ValidateModelForAny, while the other operations use ValidateModelForAll.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class ModelAuthorizer
    {
        /// <summary>
        /// Lazy defers building RestrictionValidation from the permission scopes until the first
        /// check that needs it, so calls made only with Permission.None never create it.
        /// </summary>
        private readonly Lazy<RestrictionValidation> validator;

        public ModelAuthorizer(IPermissionScopes permissionScopes)
        {
            validator = new Lazy<RestrictionValidation>(() => CreateRestrictionValidation(permissionScopes));
        }

        static RestrictionValidation CreateRestrictionValidation(IPermissionScopes permissionScopes)
        {
            return new RestrictionValidation(permissionScopes);
        }

        public RestrictionResult IsAuthorisedForRead(ISinglePartitionPrincipal principal, Permission requiredPermission,
            ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(requiredPermission, v =>
                v.ValidateModelForAny(principal, requiredPermission, singleValues, multiValues));
        }

        public RestrictionResult IsAuthorisedForSensitiveRead(ISinglePartitionPrincipal principal, Permission requiredPermission,
            ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(requiredPermission, v =>
                v.ValidateModelForAll(principal, requiredPermission, singleValues, multiValues));
        }

        public RestrictionResult IsAuthorisedToModify(ISinglePartitionPrincipal principal, Permission requiredPermission,
            ScopedValue<string>[] currentSingleValues, ScopedValue<IEnumerable<string>>[] currentMultiValues,
            ScopedValue<string>[] unmodifiedSingleValues, ScopedValue<IEnumerable<string>>[] unmodifiedMultiValues)
        {
            // Both the stored values and the new values must pass. The unmodified check runs first
            // and its failure is returned as is, so the current values are checked only after the
            // original document was permitted.
            return ValidateAuthorizedForModel(requiredPermission, v =>
            {
                var unmodifiedResult = v.ValidateModelForAll(principal, requiredPermission, unmodifiedSingleValues,
                    unmodifiedMultiValues);

                if (!unmodifiedResult.IsAuthorized)
                    return unmodifiedResult;

                return v.ValidateModelForAll(principal, requiredPermission, currentSingleValues,
                    currentMultiValues);
            });
        }

        public RestrictionResult IsAuthorisedToDelete(ISinglePartitionPrincipal principal, Permission requiredPermission,
            ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(requiredPermission, v => v.ValidateModelForAll(principal, requiredPermission,
                singleValues, multiValues));
        }

        public RestrictionResult IsAuthorisedToCreate(ISinglePartitionPrincipal principal, Permission requiredPermission,
            ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(requiredPermission, v => v.ValidateModelForAll(principal, requiredPermission,
                singleValues, multiValues));
        }

        /// <summary>
        /// A failed result becomes a veto whose message names the permission and carries the
        /// validator's help text; success and Permission.None both give Allow.
        /// </summary>
        private RestrictionResult ValidateAuthorizedForModel(Permission permission,
            Func<RestrictionValidation, AuthorizationResult> validate)
        {
            if (permission == Permission.None)
                return RestrictionResult.Allow();

            var result = validate(validator.Value);

            if (!result.IsAuthorized)
                return RestrictionResult.Veto($"Missing permission: {permission}", result.HelpText);

            return RestrictionResult.Allow();
        }
    }
}
