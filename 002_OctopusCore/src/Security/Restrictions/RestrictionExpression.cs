/*
 * Turns a caller's restricted permission grants into a LINQ filter over a document type, and turns
 * principal authorization checks into allow or veto restriction results. GetRestrictingExpression
 * ORs together an "unowned document" condition and one condition per grant. Each grant's condition
 * ANDs its per-scope value checks, built from properties described by PropertyRestrictionScope
 * subclasses and from the RestrictionExpressions factory. A null result means no filter applies.
 * The extension methods send space principals through any-scope checks and system principals
 * through system permission checks, then convert each AuthorizationResult into a
 * RestrictionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.Extensions.ReferenceCollections;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts;
using Octopus.Tentacle.Contracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// Holds no state; the expression under construction lives in a local of
    /// GetRestrictingExpression that its nested local functions capture.
    /// </summary>
    public class RestrictionExpression
    {
        /// <summary>
        /// Example: single-value properties ProjectId and EnvironmentId, with one grant limited to
        /// projects p1 and p2 and not limited by environment, give (ProjectId null or "" AND
        /// EnvironmentId null or "") OR (ProjectId == p1 OR ProjectId == p2). If that grant were
        /// limited in neither scope, null would be returned instead.
        /// </summary>
        public Expression<Func<TModel, bool>> GetRestrictingExpression<TModel>(IEnumerable<RestrictedGrant> grants,
            IReadOnlyList<SingleValuePropertyRestrictionScopeBase<TModel>> singleValueProperties,
            IReadOnlyList<MultiValuePropertyRestrictionScopeBase<TModel>> multiValueProperties)
            where TModel : class
        {
            // Shared with both local functions, which OR their parts into it; it starts as null
            // and grows only through the Combine extension methods.
            Expression<Func<TModel, bool>> expression = null;

            // Materialised once because the sequence is both tested and iterated.
            var grantsArr = grants.ToArray();

            // With no grants the expression stays null, the loop below does nothing, and null is
            // returned.
            if (grantsArr.Any())
            {
                //we always add at least one restricting filter grant, so that we always restrict, even if none of the grants specify any "omnipotent" grants
                expression = expression.CombineWithOr(CreateAtLeastOneGrantConditionWithScopes());
            }

            // Each grant ORs its own condition into expression. The first grant whose check
            // reports no narrowed scope ends the method early with null.
            foreach (var restriction in grantsArr)
            {
                if (!TryGetGrantExpressionForSingleRestrictedGrant(restriction))
                {
                    //this grant is full-access for all its restrictions, so the entire system is always full-access for this document type now
                    return null;
                }
            }

            return expression;

            // Creates all the AND expressions that relate to the scoping restrictions and data type being searched.
            // This is intended to be the first condition in an entire expression, so the further conditions can use OR/AND since some may be rejecting (AND) a set but the end result can be TRUE+TRUE+FALSE=TRUE
            Expression<Func<TModel, bool>> CreateAtLeastOneGrantConditionWithScopes()
            {
                // Every single-value property must be null (or an empty string for non-tiny types)
                // and every multi-value property null or empty. With no properties at all this
                // stays null.
                Expression<Func<TModel, bool>> firstGrantOrRequestExpression = null;


                foreach (var singleProperty in singleValueProperties)
                {
                    var property = singleProperty.Property;
                    Expression<Func<TModel, bool>> ownedExpression = RestrictionExpressions.CreateEqualsExpression<TModel>(property, null);

                    if (!property.PropertyType.IsTinyType())
                    {
                        //tinytypes don't include a value to represent "no value/not owned"
                        ownedExpression = ownedExpression.CombineWithOr(RestrictionExpressions.CreateEqualsExpression<TModel>(property, string.Empty));
                    }

                    firstGrantOrRequestExpression = firstGrantOrRequestExpression.CombineWithAnd(ownedExpression);
                }

                foreach (var multiProperty in multiValueProperties)
                {
                    var property = multiProperty.Property;
                    var ownedExpression = RestrictionExpressions.CreateEqualsExpression<TModel>(property, null)
                        .CombineWithOr(RestrictionExpressions.CreateIsEmptyExpression<TModel>(property));
                    firstGrantOrRequestExpression = firstGrantOrRequestExpression.CombineWithAnd(ownedExpression);
                }

                return firstGrantOrRequestExpression;
            }

            // Returns false only when neither the single-value pass nor the multi-value pass found
            // a scope narrowed to an ID list for this grant.
            bool TryGetGrantExpressionForSingleRestrictedGrant(RestrictedGrant restriction)
            {
                var singleValueGrantExpressionSucceeded = TryGetSingleValuePropertyQueryConditions(restriction, singleValueProperties, out var singleValueGrantExpression);
                var multiValueGrantExpressionSucceeded = TryGetMultiValuePropertyQueryConditions(restriction, multiValueProperties, out var multiValueGrantExpression);

                // ANDing the halves means a document must satisfy every narrowed scope of this
                // grant. The OR into expression happens even when false is returned, but the
                // caller then returns null and discards it.
                var restrictionExpression = singleValueGrantExpression.CombineWithAnd(multiValueGrantExpression);

                expression = expression.CombineWithOr(restrictionExpression);
                return singleValueGrantExpressionSucceeded || multiValueGrantExpressionSucceeded;
            }
        }

        /// <summary>
        /// For each property, Apply's first callback adds nothing and yields false, and the second
        /// receives the scope's ID list, adds a condition and yields true. The method returns true
        /// when at least one property got a condition, and expression becomes the AND of those
        /// conditions, or null if there were none.
        /// </summary>
        bool TryGetSingleValuePropertyQueryConditions<TModel>(RestrictedGrant grant, IReadOnlyList<SingleValuePropertyRestrictionScopeBase<TModel>> singleValueProperties, out Expression<Func<TModel, bool>> expression) where TModel : class
        {
            Expression<Func<TModel, bool>> innerExpression = null;
            var isGrantFullyKnown = false;

            foreach (var property in singleValueProperties)
            {
                var matchingGrant = GetGrantForSpecificScope(property.Scope, grant);
                if (matchingGrant.Apply(() => { return false; },
                    forThisScope =>
                    {
                        if (forThisScope.None())
                        {
                            //an empty restriction list - i.e. don't match me in any of my restricted contexts
                            innerExpression = innerExpression.CombineWithAnd(RestrictionExpressions.MatchNone<TModel>());
                        }
                        else
                        {
                            var propertyInfo = property.Property;
                            Expression<Func<TModel, bool>> matchingGrantExpression = null;
                            // IDs are ORed, so the document matches this scope when its property
                            // equals any one of them, e.g. ProjectId == p1 OR ProjectId == p2.
                            foreach (var scopeId in forThisScope)
                            {
                                matchingGrantExpression = matchingGrantExpression.CombineWithOr(RestrictionExpressions.CreateEqualsExpression<TModel>(propertyInfo, scopeId));
                            }

                            innerExpression = innerExpression.CombineWithAnd(matchingGrantExpression);
                        }

                        return true;
                    }))
                    isGrantFullyKnown = true;
            }

            expression = innerExpression;
            return isGrantFullyKnown;
        }

        /// <summary>
        /// Mirrors the single-value pass but tests collection membership. For example, a document
        /// whose collection holds p2 and p3 matches a grant listing p1 and p2, because the
        /// collection contains p2.
        /// </summary>
        bool TryGetMultiValuePropertyQueryConditions<TModel>(RestrictedGrant grant, IReadOnlyList<MultiValuePropertyRestrictionScopeBase<TModel>> multiValueProperties, out Expression<Func<TModel, bool>> expression) where TModel : class
        {
            Expression<Func<TModel, bool>> innerExpression = null;
            var isGrantFullyKnown = false;

            foreach (var property in multiValueProperties)
            {
                var matchingGrant = GetGrantForSpecificScope(property.Scope, grant);
                if (matchingGrant.Apply(() => { return false; },
                    forThisScope =>
                    {
                        if (forThisScope.None())
                        {
                            //an empty restriction list - i.e. don't match me in any of my restricted contexts
                            innerExpression = innerExpression.CombineWithAnd(RestrictionExpressions.MatchNone<TModel>());
                        }
                        else
                        {
                            var propertyInfo = property.Property;
                            Expression<Func<TModel, bool>> matchingGrantExpression = null;
                            foreach (var scopeId in forThisScope)
                            {
                                matchingGrantExpression = matchingGrantExpression.CombineWithOr(RestrictionExpressions.CreateContainsExpression<TModel>(propertyInfo, scopeId));
                            }

                            innerExpression = innerExpression.CombineWithAnd(matchingGrantExpression);
                        }

                        return true;
                    }))
                    isGrantFullyKnown = true;
            }

            expression = innerExpression;
            return isGrantFullyKnown;
        }

        /// <summary>
        /// Selects the grant member for a scope type; any scope type other than the four handled
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        IGrantForSpecificScope<object> GetGrantForSpecificScope(PermissionScopeType scopeType, RestrictedGrant grant)
        {
            switch (scopeType)
            {
                case PermissionScopeType.Projects:
                    return grant.GrantForProjects;

                case PermissionScopeType.ProjectGroups:
                    return grant.GrantForProjectGroups;

                case PermissionScopeType.Tenants:
                    return grant.GrantForTenants;

                case PermissionScopeType.Environments:
                    return grant.GrantForEnvironments;
                
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeType), scopeType, null);
            }
        }
    }

    /// <summary>
    /// Holds the PropertyInfo named by a lambda such as x =&gt; x.ProjectId. The constructor throws
    /// for anything else, so Property is never null after construction.
    /// </summary>
    public abstract class PropertyRestrictionScope
    {
        protected PropertyRestrictionScope(Expression property)
        {
            Property = GetPropertyInfo(property);
        }

        public PropertyInfo Property { get; }

        PropertyInfo GetPropertyInfo(Expression property)
        {
            // A member access to a field yields a FieldInfo, so this cast gives null and an
            // InvalidOperationException follows.
            var propInfo = GetMemberInfo(property) as PropertyInfo;

            if (propInfo == null)
            {
                throw new InvalidOperationException($"Expression {property} must point to a property.");
            }

            return propInfo;
        }

        /// <summary>
        /// Accepts a lambda whose body is either a member access or a Convert node wrapping one, as
        /// in x =&gt; (object)x.Count. Any other lambda body, or a non-lambda, throws
        /// ArgumentException.
        /// </summary>
        MemberInfo GetMemberInfo(Expression member)
        {
            var lambda = member as LambdaExpression;
            if (lambda == null)
            {
                throw new ArgumentException("Not a lambda expression", nameof(member));
            }

            MemberExpression memberExpr = null;

            if (lambda.Body.NodeType == ExpressionType.Convert)
            {
                memberExpr = ((UnaryExpression)lambda.Body).Operand as MemberExpression;
            }
            else if (lambda.Body.NodeType == ExpressionType.MemberAccess)
            {
                memberExpr = lambda.Body as MemberExpression;
            }

            if (memberExpr == null)
            {
                throw new ArgumentException("Not a member access", nameof(member));
            }

            return memberExpr.Member;
        }
    }

    public static class RestrictionPermissionExtensionMethods
    {
        /// <summary>
        /// Authorized when the principal holds the permission in any scope; otherwise the veto
        /// reason names the missing permission.
        /// </summary>
        public static RestrictionResult HasPermission(this ISpacePartitionPrincipal principal, Permission permission)
        {
            var authorizationResult = principal.When.Using(permission)
                .ForAnyScope()
                .GetAuthorizationResult();
            return authorizationResult.ToRestrictionResult(permission);
        }

        /// <summary>
        /// Checks the permission at system level only.
        /// </summary>
        public static RestrictionResult HasPermission(this ISystemPartitionPrincipal principal, Permission permission)
        {
            var authorizationResult = principal.HasSystemPermission(permission);
            return authorizationResult.ToRestrictionResult(permission);
        }

        /// <summary>
        /// IsAuthorized receives a per-permission check and a converter for its combined result;
        /// that converter uses the result's HelpText as the veto reason.
        /// </summary>
        public static RestrictionResult HasPermission(this ISpacePartitionPrincipal principal, IValidatePermission validatePermission)
        {
            return validatePermission.IsAuthorized<RestrictionResult>(principal,
                p =>
                {
                    var authorizationResult = principal.When.Using(p).ForAnyScope().GetAuthorizationResult();
                    return authorizationResult.ToRestrictionResult(p);
                },
                result => result.ToRestrictionResult());
        }

        public static RestrictionResult HasPermission(this ISystemPartitionPrincipal principal, IValidatePermission validatePermission)
        {
            return validatePermission.IsAuthorized<RestrictionResult>(principal,
                p =>
                {
                    var authorizationResult = principal.HasSystemPermission(p);
                    return authorizationResult.ToRestrictionResult(p);
                },
                result => result.ToRestrictionResult());
        }

        public static RestrictionResult HasSystemRunnerAccess(this ISystemPartitionPrincipal principal)
        {
            // IsSystemRunner yields an AuthorizationResult, which is vetoed with this fixed reason
            // when not authorized.
            return principal.IsSystemRunner().ToRestrictionResult("This action requires system level permissions");
        }

        public static RestrictionResult ToRestrictionResult(this AuthorizationResult result, Permission permission)
        {
            return result.ToRestrictionResult($"Missing permission: {permission}");
        }

        /// <summary>
        /// Allows when authorized; otherwise it vetoes with the given reason plus the result's
        /// HelpText.
        /// </summary>
        static RestrictionResult ToRestrictionResult(this AuthorizationResult result, string reason)
        {
            if (result.IsAuthorized)
            {
                return RestrictionResult.Allow();
            }

            return RestrictionResult.Veto(reason, result.HelpText);
        }

        /// <summary>
        /// Uses HelpText both as the veto reason and as the help text.
        /// </summary>
        public static RestrictionResult ToRestrictionResult(this AuthorizationResult result)
        {
            return result.ToRestrictionResult(result.HelpText);
        }
    }
}
