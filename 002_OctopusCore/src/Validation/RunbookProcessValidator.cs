/*
 * Validates a runbook process. Owner and project ids are required, and each step goes through a
 * step validator built for the Runbook Run context. Actions must have unique names, ids and slugs,
 * and at most one enabled action may relate to Argo CD. A final check rejects steps that require
 * pre-acquisition placement but land after package acquisition. The schema query is used only in
 * that last check, to derive git source reference paths.
 */
using System.Collections.Immutable;
using FluentValidation;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

namespace Octopus.Core.Validation;

public class RunbookProcessValidator : AbstractValidator<RunbookProcess>,
                                       IDocumentValidator<RunbookProcess>
{
    readonly DeploymentStepValidator.Factory deploymentStepValidatorFactory;
    readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public RunbookProcessValidator(DeploymentStepValidator.Factory deploymentStepValidatorFactory,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery)
    {
        this.deploymentStepValidatorFactory = deploymentStepValidatorFactory;
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
        AddRules();
    }

    void AddRules()
    {
        RuleFor(p => p.OwnerId).NotEmpty();
        RuleFor(p => p.ProjectId).NotEmpty();
        // The factory is called once, at rule registration, and the resulting validator is reused
        // for every step.
        RuleForEach(p => p.Steps).SetValidator(deploymentStepValidatorFactory("Runbook Run"));
        // Each uniqueness check has a singular message for one clash and a plural message for
        // several, with {0} filled by the duplicates. Names are compared ignoring case, so
        // "Deploy" and "deploy" clash.
        RuleFor(p => p.AllActions)
            .MustHaveUniqueNamesIgnoreCase("Action name {0} is already in use by another action in this Runbook Run. Action names must be unique.",
                "Actions names {0} are already in use by other steps in this Runbook Run. Action names must be unique.")
            .MustBeDistinct(x => x.Id, "Action id {0} is already in use by another action in this Runbook Run. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.",
                "Action ids {0} are already in use by other steps in this Runbook Run. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.")
            .MustHaveUniqueSlugs("Action slug {0} is already used by another action in this Runbook Run. Action slugs must be unique.",
                "Action slugs {0} are already used by other actions in this Runbook Run. Action slugs must be unique.");
        // Only enabled actions count, so a disabled second Argo CD action does not fail this rule.
        RuleFor(p => p.AllEnabledActions)
            .MustNotHaveMoreThanOneArgoCDAction("A Runbook process cannot have more than one enabled Argo CD related Action.");

        RuleFor(p => p).Custom((process, context) =>
        {
            // Git source reference paths are derived from the process itself through the schema
            // query. Post-acquisition steps still marked BeforePackageAcquisition are collected,
            // and each one adds a separate failure.
            var invalidSteps = process.GetPostAcquisitionSteps(process.GetGitSourceReferencePaths(stepPackageInputSchemaQuery)).Where(p => p.PackageRequirement is Resources.DeploymentStepPackageRequirement.BeforePackageAcquisition).ToImmutableList();

            foreach (var invalidStep in invalidSteps)
            {
                context.AddFailure("PackageRequirement", $"The step {invalidStep.Name} is configured to run before package acquisition but Octopus has detected it will run after package acquisition. Ensure the step is ordered before any package acquisition steps and any steps set to explicitly run after package acquisition.");
            }
        });
    }
}
