/*
 * Validates a deployment process before it is stored. It checks its steps, the uniqueness of its
 * actions, Argo CD actions and the order of steps that must run before package acquisition. Its
 * last check reads the owning project inside a relational transaction. A caller that already holds
 * a transaction can set RelationalTransaction before validating so that transaction is reused, and
 * the feed lookup follows the same choice.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Validation
{
    public class DeploymentProcessValidator : AbstractValidator<DeploymentProcess>, IDocumentValidator<DeploymentProcess>, IValidatorContext
    {
        private readonly IRawRelationalStore store;
        private readonly DeploymentStepValidator.Factory deploymentStepValidatorFactory;
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        private readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

        public DeploymentProcessValidator(
            IRawRelationalStore store,
            DeploymentStepValidator.Factory deploymentStepValidatorFactory,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IStepPackageInputSchemaQuery stepPackageInputSchemaQuery)
        {
            this.store = store;
            this.feedDocumentStore = feedDocumentStore;
            this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
            this.deploymentStepValidatorFactory = deploymentStepValidatorFactory;
            // The rules are registered only after every field is assigned, because the factory is
            // invoked here and the schema query is captured by a rule.
            AddRules();
        }

        /// <summary>
        /// When null, each validation opens its own read-only transaction for the project load, and
        /// feeds are read from the feed document store.
        /// </summary>
        public IRawRelationalTransaction RelationalTransaction { get; set; }

        void AddRules()
        {
            this.RuleFor(p => p.OwnerId).NotEmpty();
            // One step validator is built when the rules are registered and is reused for every
            // step.
            this.RuleForEach(p => p.Steps).SetValidator(deploymentStepValidatorFactory("deployment process"));

            // Names are compared ignoring case, so "Deploy" and "deploy" clash. Each check takes
            // one message for a single duplicate and one for several.
            this.RuleFor(p => p.AllActions)
                .MustHaveUniqueNamesIgnoreCase("Action name {0} is already in use by another action in this deployment process. Action names must be unique.", "Action names {0} are already in use by other actions in this deployment process. Action names must be unique.")
                .MustBeDistinct(x => x.Id, "Action id {0} is already in use by another action in this deployment process. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.", "Action ids {0} are already in use by other actions in this deployment process. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.")
                .MustHaveUniqueSlugs("Action slug {0} is already used by another action in this deployment process. Action slugs must be unique.", "Action slugs {0} are already used by other actions in this deployment process. Action slugs must be unique.");
            
            // Only enabled actions count, so a disabled second Argo CD action passes.
            this.RuleFor(p => p.AllEnabledActions).MustNotHaveMoreThanOneArgoCDAction("A deployment process cannot have more than one enabled Argo CD related Action.");

            RuleFor(p => p)
                .Custom((deploymentProcess, context) =>
                {
                    // Every step found after package acquisition but marked to run before it adds
                    // its own failure, so two misplaced steps give two messages.
                    var steps = deploymentProcess
                        .GetPostAcquisitionSteps(deploymentProcess.GetGitSourceReferencePaths(stepPackageInputSchemaQuery))
                        .Where(p => p.PackageRequirement == Resources.DeploymentStepPackageRequirement.BeforePackageAcquisition).ToImmutableList();

                    foreach (var step in steps)
                        context.AddFailure("PackageRequirement", $"The step {step.Name} is configured to run before package acquisition but Octopus has detected it will run after package acquisition. Ensure the step is ordered before any package acquisition steps and any steps set to explicitly run after package acquisition.");
                });

            RuleFor(p => p)
                .Custom((deploymentProcess, context) =>
                {
                    ExecuteInTransaction(t => ValidateDeploymentProcessChangeDoesNotImpactArcSettings(deploymentProcess, t, context));
                });
            
        }

        void ExecuteInTransaction(Action<IRawRelationalTransaction> action)
        {
            //If we were passed a transaction, use it. Otherwise, create a new one.
            if (RelationalTransaction != null)
            {
                action(RelationalTransaction);
            }
            else
            {
                // A ReadCommitted transaction is opened only for reads and is disposed without a
                // commit, so nothing is written.
                using (var transaction = store.BeginTransaction(nameof(DeploymentProcessValidator), IsolationLevel.ReadCommitted))
                {
                    action(transaction);
                    // Do not commit because we're only reading!
                }
            }
        }

        void ValidateDeploymentProcessChangeDoesNotImpactArcSettings(DeploymentProcess deploymentProcess,
            IRawRelationalTransaction t, ValidationContext<DeploymentProcess> context)
        {
            var project = t.Load<Project>(deploymentProcess.ProjectId.Value);
            if (project == null)
            {
                // Without a project, automatic release creation cannot be checked, so no failure
                // is added.
                return;
            }

            // Only a project with automatic release creation on and a strategy set has a linked
            // package to protect.
            if (!project.AutoCreateRelease || project.ReleaseCreationStrategy == null)
            {
                return;
            }

            var stepId = project.ReleaseCreationStrategy.ReleaseCreationPackage.DeploymentActionId;
            var packageId = project.ReleaseCreationStrategy.ReleaseCreationPackage.PackageReferenceId;

            // If no action matches stepId, relatedStep is null and the ?. leaves the package
            // reference null as well.
            var relatedStep = deploymentProcess.GetAllResolvedActions().Where(a => a.IsMatch(stepId)).FirstOrDefault();
            var packageReferenceLinkedToArc = relatedStep?.Packages.FirstOrDefault(p => p.IsMatch(packageId));

            // A step or package reference that is no longer in the process passes this check. Only
            // a package that is still linked is held to the feed rule.
            if (packageReferenceLinkedToArc == null)
            {
                return;
            }

            var feed = LookupFeed(packageReferenceLinkedToArc.FeedIdOrName);

            // A feed that cannot be found fails the same way as a feed that is not built-in.
            if (feed == null || feed.FeedType != Packages.FeedType.BuiltIn)
            {
                context.AddFailure("Steps", $"The step '{relatedStep.Name}' is linked to Automatic Release Creation (ARC) and must remain linked to the Built-In feed. Please remove ARC settings if you would like to make this change. ARC settings can be found at Project > Triggers {Shared.Links.OctoLink.Create("AutoReleaseCreation")}");
            }
        }

        /// <summary>
        /// Reads RelationalTransaction rather than the transaction passed to the caller. With no
        /// transaction set, it uses the document store even while ExecuteInTransaction holds its
        /// own transaction.
        /// </summary>
        Feed LookupFeed(FeedIdOrName idOrName)
        {
            if (RelationalTransaction == null)
            {
                return feedDocumentStore.Find(idOrName);
            }

            return RelationalTransaction.LookupFeed(idOrName);
        }
    }
}
