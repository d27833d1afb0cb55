/*
 * Builds the list of alerts shown to the caller, which currently holds at most one
 * license-compliance error. The responder gets a license checker and the transaction through its
 * constructor. Execute consults the checker only when the caller holds TestSettings or may create
 * deployments against "environments-*". Otherwise it returns an empty JSON array.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Resources;
using CalvaDor.Licensing;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class AlertResponder : CustomActionResponder<AlertResponder>
    {
        readonly ILicenseComplianceChecker licenseComplianceChecker;
        readonly IRelationalTransaction transaction;

        public AlertResponder(ILicenseComplianceChecker licenseComplianceChecker, IRelationalTransaction transaction)
        {
            this.licenseComplianceChecker = licenseComplianceChecker;
            this.transaction = transaction;
        }
        
        protected override Nancy.Response Execute()
        {
            var result = new List<AlertResource>();

            // Either permission is enough, and a caller with neither gets an empty list rather
            // than an error.
            if (OctopusPrincipal.IsAuthorizedFor(Permission.TestSettings) || OctopusPrincipal.IsAuthorizedFor(Permission.DeploymentCreate, "environments-*"))
            {
                var complianceResult = licenseComplianceChecker.CheckComplianceForCurrentLicense(transaction);
                // Only a non-null message produces an alert, and its fixed Id gives clients the
                // same key for this alert on every call.
                if (complianceResult.Message != null)
                {
                    result.Add(new AlertResource
                    {
                        Id = "alert-license-compliance",
                        Severity = AlertSeverity.Error,
                        Message = complianceResult.Message
                    });
                }
            }
            
            return Response.AsOctopusJson(result);
        }
    }
}
