/*
 * Checks a principal against a permission and against a model's single-valued and multi-valued
 * scoped values. Each public method wraps a RestrictionValidation call in a delegate and hands it
 * to ValidateAuthorizedForModel. Reads use ValidateModelForAny. Sensitive reads, creates, deletes
 * and modifications use ValidateModelForAll, and modifications check both the stored and the
 * changed values. One RestrictionValidation is built lazily from the permission scopes and shared
 * by every call.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Core.Security.Roles;

namespace Octopus.Core.Security.Restrictions
{
    public class ModelAuthorizer
    {
        /// <summary>
        /// Built on first use; Lazy&lt;T&gt; in its default mode runs the factory at most once,
        /// even with concurrent callers.
        /// </summary>
        private readonly Lazy<RestrictionValidation> validator;
        public ModelAuthorizer(IPermissionScopes permissionScopes)
        {

            validator = new Lazy<RestrictionValidation>(() => CreateRestrictionValidation(permissionScopes));
        }

        private static RestrictionValidation CreateRestrictionValidation(IPermissionScopes permissionScopes)
        {
            return new RestrictionValidation(permissionScopes);
        }

        /// <summary>
        /// Uses the Any variant with the caller's validator, whereas the sensitive read below uses
        /// the All variant with a validator built from one permission.
        /// </summary>
        public RestrictionResult IsAuthorisedForRead(ISpacePartitionPrincipal principal, PermissionValidator validatePermission, ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(principal, validatePermission, v => v.ValidateModelForAny(principal, validatePermission, singleValues, multiValues));
        }

        public RestrictionResult IsAuthorisedForSensitiveRead(ISpacePartitionPrincipal principal, Permission requiredPermission, ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            var validatePermission = PermissionValidator.FromPermission(requiredPermission);

            return ValidateAuthorizedForModel(principal,
                                              validatePermission,
                                              v => v.ValidateModelForAll(principal, validatePermission, singleValues, multiValues));
        }

        public RestrictionResult IsAuthorisedToModify(ISpacePartitionPrincipal principal,
                                                      IValidatePermission validatePermission,
                                                      ScopedValue<string>[] currentSingleValues,
                                                      ScopedValue<IEnumerable<string>>[] currentMultiValues,
                                                      ScopedValue<string>[] unmodifiedSingleValues,
                                                      ScopedValue<IEnumerable<string>>[] unmodifiedMultiValues)
        {
            // The stored values are checked first, and a failure there is returned as it is; the
            // changed values are checked only after that passes. Despite its name, currentValues
            // holds the result for the unmodified values. For example, moving a model from scope X
            // to scope Y needs the permission to cover both X and Y.
            AuthorizationResult Validate(RestrictionValidation v)
            {
                var currentValues = v.ValidateModelForAll(principal, validatePermission, unmodifiedSingleValues, unmodifiedMultiValues);

                return currentValues.IsAuthorized
                    ? v.ValidateModelForAll(principal, validatePermission, currentSingleValues, currentMultiValues)
                    : currentValues;
            }

            return ValidateAuthorizedForModel(principal, validatePermission, Validate);
        }

        public RestrictionResult IsAuthorisedToDelete(ISpacePartitionPrincipal principal,
                                                      IValidatePermission validatePermission,
                                                      ScopedValue<string>[] singleValues,
                                                      ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(principal,
                                              validatePermission,
                                              v => v.ValidateModelForAll(principal, validatePermission, singleValues, multiValues));
        }

        public RestrictionResult IsAuthorisedToCreate(ISpacePartitionPrincipal principal,
                                                      IValidatePermission validatePermission,
                                                      ScopedValue<string>[] singleValues,
                                                      ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return ValidateAuthorizedForModel(principal,
                                              validatePermission,
                                              v => v.ValidateModelForAll(principal, validatePermission, singleValues, multiValues));
        }

        /// <summary>
        /// Passes two callbacks to IsAuthorized: the first runs the supplied validation on the
        /// shared validator and converts its result with p, and the second converts r directly.
        /// IsAuthorized chooses which callback produces the result.
        /// </summary>
        private RestrictionResult ValidateAuthorizedForModel(ISpacePartitionPrincipal principal, IValidatePermission validatePermission, Func<RestrictionValidation, AuthorizationResult> validate)
        {
            return validatePermission.IsAuthorized(principal,
                                                   p =>  validate(validator.Value).ToRestrictionResult(p),
                                                   r => r.ToRestrictionResult());
        }
    }
}
