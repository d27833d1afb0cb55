/*
 * Outcome of evaluating one permission: a null Action means the permission does not apply and
 * comes with a reason, while Success carries an action and no reason. The private constructor
 * limits creation to these two factories.
 */
namespace Octopus.Core.Model.Security
{
    public class PermissionEvaluationResult
    {
        /// <summary>
        /// Nullable so that null can mark "does not apply".
        /// </summary>
        private readonly PermissionAction? action;
        private readonly string reason;

        PermissionEvaluationResult(PermissionAction? action, string reason)
        {
            this.action = action;
            this.reason = reason;
        }

        public PermissionAction? Action
        {
            get { return action; }
        }

        public string Reason
        {
            get { return reason; }
        }

        public static PermissionEvaluationResult DoesNotApply(string reason)
        {
            return new PermissionEvaluationResult(null, reason);
        }

        public static PermissionEvaluationResult Success(PermissionAction permissionAction)
        {
            return new PermissionEvaluationResult(permissionAction, null);
        }
    }
}
