/*
 * The outcome of an authorization check: the chosen action plus the per-permission results behind
 * it. IsAuthorized is true only when the action is Allow.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Security
{
    public class AuthorizationResult
    {
        readonly PermissionAction action;
        readonly IList<PermissionEvaluationResult> results;

        public AuthorizationResult(PermissionAction action, IList<PermissionEvaluationResult> results)
        {
            this.action = action;
            this.results = results;
        }

        public PermissionAction Action
        {
            get { return action; }
        }

        public bool IsAuthorized
        {
            get { return Action == PermissionAction.Allow; }
        }

        public IList<PermissionEvaluationResult> Results
        {
            get { return results; }
        }
    }
}
