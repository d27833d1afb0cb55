/*
 * Validates a project template's deployment process. Each step goes through rules shared with
 * other template validators. A whole-process check then flags steps that must run before package
 * acquisition but are placed after it. All rules are registered once, in the constructor.
 */
using System.Collections.Immutable;
using FluentValidation;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation;

public class ProjectTemplateDeploymentProcessValidator : AbstractValidator<ProjectTemplateDeploymentProcess>, IDocumentValidator<ProjectTemplateDeploymentProcess>
{
    readonly SharedTemplateStepValidationRules sharedTemplateStepValidationRules;

    public ProjectTemplateDeploymentProcessValidator(IStepPackageRegistry stepPackageRegistry,
        IEnumerable<IDeploymentActionValidator> deploymentActionValidators,
        IStepPackageInputsValidator stepPackageValidator,
        IReadOnlyDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore)
    {
        // The shared rules object must exist before AddRules runs, because the per-step child
        // rules delegate to it.
        sharedTemplateStepValidationRules = new SharedTemplateStepValidationRules(stepPackageRegistry, deploymentActionValidators, stepPackageValidator, gitCredentialDocumentStore);

        AddRules();
    }

    void AddRules()
    {
        RuleForEach(b => b.Steps)
            .ChildRules(sharedTemplateStepValidationRules.ConfigureStepRules);

        RuleFor(b => b).Custom((process, context) =>
        {
            // An empty git source reference path collection is passed here, not one derived from
            // the process. Only post-acquisition steps that still demand BeforePackageAcquisition
            // are kept.
            var invalidSteps = process.GetPostAcquisitionSteps(new DeploymentActionGitSourceReferencePathCollection())
                .Where(p => p.PackageRequirement is Resources.DeploymentStepPackageRequirement.BeforePackageAcquisition).ToImmutableList();

            foreach (var invalidStep in invalidSteps)
            {
                // Each offending step adds its own failure under the PackageRequirement property,
                // so two misplaced steps give two messages.
                context.AddFailure("PackageRequirement", $"The step {invalidStep.Name} is configured to run before package acquisition but Octopus has detected it will run after package acquisition. Ensure the step is ordered before any package acquisition steps and any steps set to explicitly run after package acquisition.");
            }
        });
    }
}
