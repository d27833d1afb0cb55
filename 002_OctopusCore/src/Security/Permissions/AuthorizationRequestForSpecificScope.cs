/*
 * Represents what one scope of an authorization request demands from a grant of that scope type,
 * and evaluates a grant against it. Instances come only from the four factory methods, each fixing
 * a condition; only MustHaveAccessToSpecificDocuments carries document ids. IsAuthorized first
 * checks that a grant is present exactly when the scope applies. It then uses the grant's Apply
 * callbacks to tell full access apart from access to a subset of documents.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Permissions
{
    public class AuthorizationRequestForSpecificScope<TScopeDocument>
    {
        readonly ScopeCondition condition;
        readonly string[] requestingAccessToTheseDocumentIds;

        AuthorizationRequestForSpecificScope(ScopeCondition condition, string[] requestingAccessToTheseDocumentIds)
        {
            this.condition = condition;
            this.requestingAccessToTheseDocumentIds = requestingAccessToTheseDocumentIds;
        }

        /// <summary>
        /// Read by AuthorizationRequest validation to decide whether this scope was provided.
        /// </summary>
        public bool DoesNotApply => condition == ScopeCondition.DoesNotApply;

        public static AuthorizationRequestForSpecificScope<TScopeDocument> UnrelatedToThisPermission()
        {
            // Unrelated means that the permission doesn't apply to this type of scope
            return new AuthorizationRequestForSpecificScope<TScopeDocument>(ScopeCondition.DoesNotApply, Array.Empty<string>());
        }

        /// <summary>
        /// Accepts any grant, restricted or not, as long as one is present.
        /// </summary>
        public static AuthorizationRequestForSpecificScope<TScopeDocument> CanBeAnything()
        {
            return new AuthorizationRequestForSpecificScope<TScopeDocument>(ScopeCondition.CanBeAnything, Array.Empty<string>());
        }

        public static AuthorizationRequestForSpecificScope<TScopeDocument> MustBeUnrestricted()
        {
            return new AuthorizationRequestForSpecificScope<TScopeDocument>(ScopeCondition.MustBeUnrestricted, Array.Empty<string>());
        }

        public static AuthorizationRequestForSpecificScope<TScopeDocument> MustHaveAccessToSpecificDocuments(string[] documentIds)
        {
            return new AuthorizationRequestForSpecificScope<TScopeDocument>(ScopeCondition.MustHaveAccessToSpecificDocuments, documentIds);
        }

        public bool IsAuthorized(IGrantForSpecificScope<TScopeDocument>? grant)
        {
            // Parsed as (condition == DoesNotApply) != (grant == null): throws when an unrelated
            // scope receives a grant, or when any other condition receives none.
            if (condition == ScopeCondition.DoesNotApply != (grant == null))
                throw new MismatchedGrantForSpecificScopeException(condition.ToString());

            switch (condition)
            {
                case ScopeCondition.CanBeAnything:
                    return true;
                case ScopeCondition.MustBeUnrestricted:
                    // Only a grant covering all documents passes; a subset fails even if it
                    // contains everything needed.
                    return grant!.Apply(whenHasAccessToAllDocuments: () => true, whenHasAccessToASubsetOfDocuments:  _ => false);
                case ScopeCondition.MustHaveAccessToSpecificDocuments:
                    // True when every requested id is in the granted collection. Example:
                    // requesting A and B with a grant for A leaves B, so access is denied; an
                    // empty request list always passes.
                    return grant!.Apply(
                        whenHasAccessToAllDocuments: () => true,
                        whenHasAccessToASubsetOfDocuments: documentIdsToWhichAccessHasBeenGranted =>
                            requestingAccessToTheseDocumentIds.Except(documentIdsToWhichAccessHasBeenGranted).None());
                case ScopeCondition.DoesNotApply:
                    // Since grant can only be null in this case, it means that the scope doesn't apply for the permission being checked.
                    // In that case we don't restrict it. (e.g. deny permission requires the environment scope, but the target is a project)
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(condition), condition.ToString(), null);
            }
        }

        enum ScopeCondition
        {
            DoesNotApply,
            CanBeAnything,
            MustBeUnrestricted,
            MustHaveAccessToSpecificDocuments
        }
    }

    public class MismatchedGrantForSpecificScopeException : Exception
    {
        public MismatchedGrantForSpecificScopeException(string scopeCondition) 
            : base($"The grant given for the authorization request doesn't match the required scope: '{scopeCondition}'")
        {

        }
    }

}
