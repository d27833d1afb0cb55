/*
 * Validates a deployment target in two passes: first its own fields, through the rules set up in
 * the constructor, then its endpoint, through the collected endpoint validators whose type
 * matches. The endpoint validators are gathered once at construction, with the step package
 * validator first and then one per registered type provider. On each call, an account type
 * validator is added for every account id found on the endpoint, and all failures are merged into
 * one result.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;

namespace Octopus.Core.Validation
{
    public class DeploymentTargetValidator : AbstractValidator<DeploymentTarget>, IDocumentValidator<DeploymentTarget>
    {
        readonly IDeploymentTargetTypeRegistry registry;
        readonly IEndpointService endpointService;
        /// <summary>
        /// This list is built once and shared by every Validate call, so validators created for a
        /// single call go into a copy and never into this list.
        /// </summary>
        readonly List<IValidator> endpointValidators = new();
        private readonly IAccountTypeRetriever retriever;

        public DeploymentTargetValidator(IAccountTypeRetriever retriever, IDeploymentTargetTypeRegistry registry, IEndpointService endpointService, StepPackageEndpointValidator stepPackageEndpointValidator)
        {
            this.retriever = retriever;
            this.registry = registry;
            this.endpointService = endpointService;
            // Failures on Name are reported under "Display name" instead of the property name.
            DefaultValidatorOptions.OverridePropertyName<DeploymentTarget, string>(RuleFor(p => p.Name).MustBeAValidName<DeploymentTarget>(), "Display name");
            RuleFor(p => p.Slug).MustBeAValidSlug<DeploymentTarget>();
            // Each environment id is checked on its own, with failures labelled "Environments";
            // the next rule separately requires at least one id.
            DefaultValidatorOptions.OverridePropertyName<DeploymentTarget, CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>(
                RuleForEach(p => p.EnvironmentIds).MustBeAValidId<DeploymentTarget, CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>(),
                "Environments");
            RuleFor(p => p.EnvironmentIds).MustBeANonEmptyCollection<DeploymentTarget, CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>("Please select at least one environment for this deployment target.");
            // Each role must pass the id rule and contain no pipe character, and the next rule
            // requires at least one role.
            RuleForEach(p => p.Roles)
                .MustBeAValidId<DeploymentTarget>()
                .MustNotContainPipeCharacters<DeploymentTarget>();
            RuleFor(p => p.Roles).MustBeANonEmptyCollection<DeploymentTarget, string>("Please select or add at least one target tag (e.g. cluster, web, database, ...) for this deployment target.");
            RuleFor(p => p.Endpoint).NotNull();
            // Tenant ids are checked one by one, but unlike environments and roles an empty list
            // passes.
            RuleForEach(p => p.TenantIds).MustBeAValidId<DeploymentTarget, CalvaDor.MessageContracts.Features.Tenants.TenantId>();

            endpointValidators.Add(stepPackageEndpointValidator);
            foreach (var typeProvider in registry.GetAllTypeProviders())
            {
                endpointValidators.Add(typeProvider.Validator);
            }
        }

        public override ValidationResult Validate(ValidationContext<DeploymentTarget> context)
        {
            IList<ValidationFailure> baseValidations = base.Validate(context).Errors;

            var currentDeploymentTarget = context.InstanceToValidate;
            // With no endpoint there is nothing for the endpoint validators to check, and the
            // NotNull rule above already reports the missing endpoint.
            if (currentDeploymentTarget.Endpoint == null)
            {
                return new ValidationResult(baseValidations);
            }

            // A copy is made so that the account validators added below stay local to this call.
            var validators = new List<IValidator>(endpointValidators);

            // Determine the account type for the target from its endpoint account, if present.
            if (endpointService.TryGetAccountIds(currentDeploymentTarget.Endpoint, out var accountIds))
            {
                foreach (var accountId in accountIds)
                {
                    validators.Add(new AccountTypeValidator(retriever, registry, accountId));
                }
            }

            // Only validators that accept the endpoint's runtime type run, each against an untyped
            // context wrapping the endpoint, and their errors follow the base failures.
            var endpointValidation = validators.Where(v => v.CanValidateInstancesOfType(currentDeploymentTarget.Endpoint.GetType())).SelectMany(x => x.Validate(new ValidationContext<object>(currentDeploymentTarget.Endpoint)).Errors);
            return new ValidationResult(baseValidations.Concat(endpointValidation));
        }
    }
}
