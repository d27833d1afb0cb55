/*
 * Before a project is stored, the rule turns the resource's versioning strategy into the model's.
 * The result is either a donor package mapped to ids or a version template. A donor package may
 * also come from the legacy donor step id. A resource that supplies both a donor and a template is
 * vetoed.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Api.Rules
{
    public class VersioningStrategyWillBeUpdatedRule : PersistenceRule<Project, ProjectResource>
    {
        public override string Description => "A versioning strategy can be provided to override the built-in default.";

        public IDeploymentActionPackageNameMapper DeploymentActionPackageNameMapper { get; set; }

        protected override void AfterMapBeforeStore(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            // A null strategy leaves the model's current strategy as it is.
            if (resource.VersioningStrategy == null)
                return;

            var donorPackage = GetDonorPackage(resource.VersioningStrategy);
            var versioningStrategy = resource.VersioningStrategy;

            // GetDonorPackage tests with IsNullOrEmpty, but this check uses IsNullOrWhiteSpace. A
            // whitespace-only action name therefore does not count as a donor, and the code falls
            // through to the template branch.
            if (!string.IsNullOrWhiteSpace(donorPackage?.DeploymentAction) && !string.IsNullOrWhiteSpace(versioningStrategy.Template))
            {
                context.VetoResponse = ErrorResponse.BadRequest("Only one of either a donor package step or a version template may be provided.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(donorPackage?.DeploymentAction))
            {
                // The donor branch replaces the whole strategy, so no template is kept with it.
                model.VersioningStrategy = new VersioningStrategy()
                {
                    DonorPackage = DeploymentActionPackageNameMapper.MapToIds(model.Id, donorPackage)
                };

                return;
            }

            //sometimes the template is null, so fallback to empty string
            model.VersioningStrategy = new VersioningStrategy()
            {
                Template = versioningStrategy.Template ?? ""
            };
        }

        /// <summary>
        /// The preferred order is the DonorPackage resource if its action is non-empty, then a
        /// resource built from LegacyDonorPackageStepId, then null.
        /// </summary>
        public DeploymentActionPackageResource GetDonorPackage(VersioningStrategyResource versioningStrategy)
        {
            if (!string.IsNullOrEmpty(versioningStrategy.DonorPackage?.DeploymentAction))
            {
                return versioningStrategy.DonorPackage;
            }

            if (string.IsNullOrEmpty(versioningStrategy.LegacyDonorPackageStepId))
            {
                return null;
            }

            return new DeploymentActionPackageResource
            {
                DeploymentAction = versioningStrategy.LegacyDonorPackageStepId
            };
        }
    }
}
