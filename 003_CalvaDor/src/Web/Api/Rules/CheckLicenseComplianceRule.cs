/*
 * Vetoes an action with a bad-request response carrying the checker's message whenever the
 * compliance checker reports non-compliance.
 */
using CalvaDor.Licensing;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CheckLicenseComplianceRule : IAuthorizationRule
    {
        public string Description
        {
            get { return ""; }
        }

        /// <summary>
        /// Must be assigned before AuthorizeAction runs, since that method dereferences it without
        /// a null check.
        /// </summary>
        public ILicenseComplianceChecker ComplianceChecker { get; set; }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            var result = ComplianceChecker.CheckCompliance(null);

            if (!result.IsCompliant)
            {
                context.VetoResponse = ErrorResponse.BadRequest(result.Message);
            }
        }
    }
}
