/*
 * Bundles the records a deployment works with and checks them as soon as it is built. Validate
 * throws ActivityFailedException when the project, environment, release or task is null, or when a
 * step needs a feed that was not supplied. GatherVariables builds a variable dictionary in layers.
 * Project, environment, release, deployment and task contribute first, then the optional machine
 * and step. Web links, retention settings and filtered release variables come last. GetMachines
 * selects machines whose roles match a step's destination roles, and GetFeed finds a step's feed
 * among those supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Deploy
{
    public class DeploymentContext : IDeploymentContext
    {
        readonly Deployment deployment;
        readonly Task task;
        readonly Release release;
        readonly Project project;
        readonly DeploymentEnvironment environment;
        readonly ProjectGroup projectGroup;
        readonly RetentionPolicy retentionPolicy;
        readonly SmtpConfiguration smtp;
        readonly X509Certificate2 azureCertificate;
        readonly IList<Machine> machines;
        readonly IList<Feed> feeds;

        public DeploymentContext(
            Deployment deployment,
            Task task,
            Release release,
            Project project,
            DeploymentEnvironment environment,
            IEnumerable<Machine> machines,
            IEnumerable<Feed> feeds,
            ProjectGroup projectGroup,
            RetentionPolicy retentionPolicy,
            SmtpConfiguration smtp,
            X509Certificate2 azureCertificate)
        {
            this.deployment = deployment;
            this.task = task;
            this.release = release;
            this.project = project;
            this.environment = environment;
            this.projectGroup = projectGroup;
            this.retentionPolicy = retentionPolicy;
            this.smtp = smtp;
            this.azureCertificate = azureCertificate;

            // ToList enumerates each sequence once, so a lazy query passed in is not re-run and
            // later changes to its source are not seen. A null sequence throws here, before
            // Validate runs.
            this.machines = machines.ToList();
            this.feeds = feeds.ToList();

            // Validation runs after every field is set. A failure throws out of the constructor,
            // so no context missing a core record is ever created.
            Validate();
        }

        public Deployment Deployment => deployment;
        public Task Task => task;
        public Release Release => release;
        public RetentionPolicy RetentionPolicy => retentionPolicy;
        public ProjectGroup ProjectGroup => projectGroup;
        public Project Project => project;
        public DeploymentEnvironment Environment => environment;
        public IList<Machine> Machines => machines;
        public SmtpConfiguration SmtpConfiguration => smtp;
        public X509Certificate2 AzureCertificate => azureCertificate;
        /// <summary>
        /// The deployment counts as a continuation when it reports a non-blank current step for
        /// resuming; null, empty or whitespace means a fresh start.
        /// </summary>
        public bool IsContinuation => !string.IsNullOrWhiteSpace(deployment.GetCurrentStepWhenResuming());

        public VariableDictionary GatherVariables(VariableCriteria criteria)
        {
            var variables = new VariableDictionary();

            // Contributions are applied from broadest to most specific: project, environment,
            // release, deployment and task, then machine and step when the criteria supply them.
            Project.ContributeVariables(variables);
            Environment.ContributeVariables(variables);
            Release.ContributeVariables(variables);
            Deployment.ContributeVariables(variables);
            Task.ContributeVariables(variables);

            if (criteria.Machine != null)
                criteria.Machine.ContributeVariables(variables);

            if (criteria.Step != null)
                criteria.Step.ContributeVariables(variables);

            // Each link is written under both a current and a legacy variable name with identical
            // values, so either name resolves to the same route.
            variables.Set(SpecialVariables.Web.DeploymentLink, Routes.Web.Deployments.Show(Project.Slug, Release.Version, deployment.Id));
            variables.Set(SpecialVariables.Web.LegacyDeploymentWebLink, Routes.Web.Deployments.Show(Project.Slug, Release.Version, deployment.Id));
            variables.Set(SpecialVariables.Web.ReleaseLink, Routes.Web.Releases.Show(Project.Slug, Release.Version));
            variables.Set(SpecialVariables.Web.LegacyReleaseWebLink, Routes.Web.Releases.Show(Project.Slug, Release.Version));
            variables.Set(SpecialVariables.Web.ProjectLink, Routes.Web.Projects.Show(Project.Slug));
            variables.Set(SpecialVariables.Web.LegacyProjectWebLink, Routes.Web.Projects.Show(Project.Slug));

            // The retention set key needs both a step and a machine. For example, environment
            // Environments-1, project Projects-2, step logical id 7 and machine Machines-3 give
            // "Environments-1/Projects-2/Step-7/Machines-3".
            if (criteria.Step != null && criteria.Machine != null)
            {
                variables.Set(
                    SpecialVariables.RetentionPolicySet,
                    string.Concat(Environment.Id, "/", Project.Id, "/Step-", criteria.Step.LogicalId, "/", criteria.Machine.Id));
            }

            // A keep-forever policy adds no retention variable. Otherwise only the variable for
            // the policy's unit, items or days, is set, and the quantity is formatted with the
            // invariant culture so it does not depend on the server's regional settings.
            var retentionPeriod = RetentionPolicy.TentacleDeployments;
            if (!retentionPeriod.ShouldKeepForever)
            {
                if (retentionPeriod.Unit == RetentionUnit.Items)
                    variables.Set(SpecialVariables.RetentionPolicyItemsToKeep, retentionPeriod.QuantityToKeep.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (retentionPeriod.Unit == RetentionUnit.Days)
                    variables.Set(SpecialVariables.RetentionPolicyDaysToKeep, retentionPeriod.QuantityToKeep.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // Release variables are filtered by environment and, when given, by the step id,
            // machine id and machine roles. A null value becomes an empty string, and these sets
            // are applied after everything above.
            var releaseVariables = release.Variables.Filter(
                Environment.Id,
                criteria.Step?.Id,
                criteria.Machine?.Id,
                criteria.Machine?.Roles.ToArray()).Select(variable => new
                {
                    Name = variable.Key,
                    Value = (variable.Value ?? string.Empty)
                });
            foreach(var releaseVariable in releaseVariables)
                variables.Set(releaseVariable.Name, releaseVariable.Value);
            
            return variables;
        }
        public IList<Machine> GetMachines(ITargetMachines step)
        {
            // Distinct drops a machine that appears more than once, using Machine's default
            // equality.
            return GetMachinesInRoles(step).Distinct().ToList();
        }

        private IEnumerable<Machine> GetMachinesInRoles(ITargetMachines step)
        {
            // A null roles collection counts as empty, and blank role names are removed before
            // matching.
            var roles = (step.DestinationRoles ?? new DocumentReferenceCollection())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .ToList();

            // A machine matches when any of its roles equals any destination role ignoring case,
            // so "Web" matches "web". A step with no usable roles targets no machines.
            if (roles.Count > 0)
                return Machines.Where(m => m.Roles.Any(r => roles.Contains(r, StringComparer.OrdinalIgnoreCase)));

            return new List<Machine>();
        }

        public Feed GetFeed(IPackageStep step)
        {
            // First throws InvalidOperationException when no supplied feed has the step's id.
            // Validate has already checked this for release steps that are both package steps and
            // machine-targeting steps.
            return feeds.First(f => f.Id == step.FeedId);
        }

        private void Validate()
        {
            // The checks run in a fixed order, so when several records are null only the first
            // failing one is reported.
            if (project == null)
                throw new ActivityFailedException("Pre-deployment validation failed: the project no longer exists. You will need to create a new release.");
            if (environment == null)
                throw new ActivityFailedException("Pre-deployment validation failed: the environment no longer exists. You will need to create a new release.");
            if (release == null)
                throw new ActivityFailedException("Pre-deployment validation failed: the release no longer exists. You will need to create a new release.");
            if (task == null)
                throw new ActivityFailedException("Pre-deployment validation failed: the task no longer exists. You will need to create a new release.");
            
            // Only steps that target machines and are also package steps have their feed ids
            // checked.
            var targetedSteps = release.Steps.OfType<ITargetMachines>().ToList();

            var stepFeedIds = targetedSteps.OfType<IPackageStep>().Select(s => s.FeedId).ToList();
            var availableFeedIds = feeds.Select(f => f.Id).ToList();

            // Except yields feed ids referenced by steps but absent from the supplied feeds, and a
            // single missing id fails validation.
            if (stepFeedIds.Except(availableFeedIds).Any())
                throw new ActivityFailedException("Pre-deployment validation failed: one or more feeds referenced by steps in this project no longer exist. You will need to create a new release.");
        }
    }
}
