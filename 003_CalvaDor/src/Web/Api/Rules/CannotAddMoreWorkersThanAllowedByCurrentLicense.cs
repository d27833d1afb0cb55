/*
 * Vetoes a worker save before mapping, with a 400 Bad Request, whenever the license checker says
 * one more worker cannot be added.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotAddMoreWorkersThanAllowedByCurrentLicense : PersistenceRule<Worker, WorkerResource>
    {
        public override string Description => "You cannot add more workers than allowed by your license.";
        public ILicenseChecker LicenseChecker { get; set; }

        protected override void BeforeMap(Worker model, WorkerResource workerResource, ISpecialRuleContext context)
        {
            // The count passed is 1 because this check covers a single worker. A false result only
            // sets the veto and changes nothing else.
            if (!LicenseChecker.CanSafelyAddWorkers(1))
                context.VetoResponse = ErrorResponse.BadRequest(
                    new[] { $"You cannot create another worker. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your licence." });
        }
    }
}
