/*
 * Validates a Channel in three stages: field rules on name, slug and project id; storage-free
 * rules over the channel's version rules; and, only when at least one rule exists, two checks that
 * load the project's deployment process and look up each referenced package's feed. Both storage
 * checks run through ExecuteInTransaction, which uses a transaction supplied via
 * RelationalTransaction or opens its own. Feed lookups follow the same choice, going through that
 * transaction when one was set and through the feed document store otherwise.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation;
using Octopus.Core.Model.Projects;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Feeds;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Links;

namespace Octopus.Core.Validation
{
    public class ChannelValidator : AbstractValidator<Channel>, IDocumentValidator<Channel>
    {
        // Share instance of this between Validators
        static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();

        readonly IRawRelationalStore store;
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        /// <summary>
        /// Null until a caller sets RelationalTransaction; once set, both the storage checks and
        /// the feed lookups go through it instead of the store and the document store.
        /// </summary>
        IRawRelationalTransaction transaction;

        /// <summary>
        /// Chains to the other constructor so every rule is registered, then keeps the store so
        /// ExecuteInTransaction can open its own transaction.
        /// </summary>
        public ChannelValidator(IRawRelationalStore store, IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
            : this(feedDocumentStore)
        {
            this.store = store;
        }

        public ChannelValidator(IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.feedDocumentStore = feedDocumentStore;

            RuleFor(b => b.Name).MustBeAValidName(200);
            RuleFor(c => c.Slug).MustBeAValidSlug();
            RuleFor(b => b.ProjectId).MustBeAValidId(50).WithMessage("The channel must be assigned to a project.");

            RuleFor(c => c.Rules)
                .Must(AllHavePackageStepsDefined)
                .WithMessage("Version rules must specify a package step");

            RuleFor(c => c.Rules)
                .Must(AllHaveVersionRangeOrPreReleaseTag)
                .WithMessage("Version rules must specify either a version-range or a pre-release tag");

            RuleFor(c => c.Rules)
                .Must(HaveValidPreReleaseTags)
                .WithMessage("Pre-release tag does not appear to be a valid regex pattern");

            RuleFor(c => c.Rules)
                .Must(NotHaveDuplicateActionPackages)
                .WithMessage("A deployment step can only be defined in one rule per channel");

            // Registering these inside When means a channel with no version rules never reaches
            // the relational store or the feed lookups.
            When(channel => channel.Rules.Count > 0,
                () =>
                {
                    RuleFor(c => c)
                        .Must(channel => ExecuteInTransaction(t => ValidateFeedsAreTheSame(channel, t)))
                        .WithMessage("You can not mix Maven feeds and non-Maven feeds in the same version rule.");

                    RuleFor(c => c.Rules)
                        .Must((channel, rules) => ExecuteInTransaction(t => HaveValidVersionRanges(channel, t)))
                        .WithMessage($"Version specification syntax was invalid. See {OctoLink.Create("VersioningHelp")}");
                });
        }

        /// <summary>
        /// Write-only; the validator uses this transaction but never disposes it, so its lifetime
        /// stays with the caller.
        /// </summary>
        public IRawRelationalTransaction RelationalTransaction
        {
            set { this.transaction = value; }
        }

        /// <summary>
        /// A borrowed transaction is passed straight through. Otherwise a read-committed
        /// transaction is opened and disposed around the call, so the action must finish all its
        /// loading before returning; both callers end in All, which forces their lazy queries
        /// inside the using block.
        /// </summary>
        bool ExecuteInTransaction(Func<IRawRelationalTransaction, bool> action)
        {
            if (this.transaction != null) return action(this.transaction);
            using (var t = store.BeginTransaction(nameof(ChannelValidator), IsolationLevel.ReadCommitted))
                return action(t);
        }

        /// <summary>
        /// Fails when any package entry occurs more than once across all rules, by the entry type's
        /// equality; e.g. two rules listing the same step give 3 entries but 2 distinct, so the
        /// counts differ.
        /// </summary>
        static bool NotHaveDuplicateActionPackages(Channel channel, ICollection<ChannelVersionRule> rules)
        {
            var allPackages = rules.SelectMany(rule => rule.DeploymentActionPackages).ToList();
            return allPackages.Distinct().Count() == allPackages.Count;
        }

        /// <summary>
        /// Blank tags are skipped; the first tag the Regex constructor rejects with
        /// ArgumentException, such as one with an unclosed bracket, fails the whole rule set.
        /// </summary>
        static bool HaveValidPreReleaseTags(Channel channel, ICollection<ChannelVersionRule> rules)
        {
            foreach (var rule in rules.Where(rule => !string.IsNullOrWhiteSpace(rule.Tag)))
            {
                try
                {
                    new Regex(rule.Tag);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            return true;
        }

        static bool AllHavePackageStepsDefined(Channel channel, ICollection<ChannelVersionRule> rules)
        {
            return rules.All(rule => rule.DeploymentActionPackages.Any());
        }

        static bool AllHaveVersionRangeOrPreReleaseTag(Channel channel, ICollection<ChannelVersionRule> rules)
        {
            return rules.All(rule => !string.IsNullOrWhiteSpace(rule.VersionRange) || !string.IsNullOrWhiteSpace(rule.Tag));
        }

        bool HaveValidVersionRanges(Channel channel, IRawRelationalTransaction myTransaction)
        {
            Ensure.IsNotNull(channel);
            Ensure.IsNotNull(myTransaction);

            // A project or deployment process that loads as null is filtered out, leaving an empty
            // sequence for which All returns true, so the check passes. Otherwise each rule's
            // per-package results are flattened, and All stops at the first false.
            var result = myTransaction.Load<Project>(channel.ProjectId.Value)
                .ToEnumerable()
                .Where(project => project != null)
                .Select(project => myTransaction.Load<DeploymentProcess, DeploymentProcessIdentifier>(DeploymentProcessDatabaseId.DeriveFromProjectId(project.Id.ToProjectId())))
                .Where(deploymentProcess => deploymentProcess != null)
                .SelectMany(deploymentProcess => channel.Rules.SelectMany(rule => AllPackagesCanParseVersionRule(deploymentProcess, rule, myTransaction)))

                .All(result => result);
            return result;
        }

        /// <summary>
        /// Yields one lazily computed bool per package of each resolved package action, covering
        /// all of the action's packages rather than only the referenced one. Unresolved actions,
        /// non-package actions and feeds that cannot be found yield nothing, so they can neither
        /// pass nor fail the range check.
        /// </summary>
        IEnumerable<bool> AllPackagesCanParseVersionRule(DeploymentProcess deploymentProcess, ChannelVersionRule rule, IRawRelationalTransaction myTransaction)
        {
            Ensure.IsNotNull(myTransaction);
            Ensure.IsNotNull(rule);
            Ensure.IsNotNull(deploymentProcess);

            return rule.DeploymentActionPackages
                .Select(actionPackage => deploymentProcess.FindResolvedAction(actionPackage.DeploymentActionId.Value))
                .Where(action => action != null)
                .Where(action => action.IsPackageAction())
                .SelectMany(action => action.Packages.Select(pkg => pkg.FeedIdOrName))
                .Select(LookupFeed)
                .Where(feed => feed != null)
                .Select(feed => VersionRuleSpecificationStrategy.CanParseVersionRange(feed.FeedType, rule.VersionRange))
                ;
        }

        bool ValidateFeedsAreTheSame(Channel channel, IRawRelationalTransaction myTransaction)
        {
            Ensure.IsNotNull(myTransaction);
            Ensure.IsNotNull(channel);

            var result = myTransaction.Load<Project>(channel.ProjectId.Value)
                .ToEnumerable()
                .Where(project => project != null)
                .Select(project => myTransaction.Load<DeploymentProcess, DeploymentProcessIdentifier>(DeploymentProcessDatabaseId.DeriveFromProjectId(project.Id.ToProjectId())))
                .Where(deploymentProcess => deploymentProcess != null)
                .SelectMany(deploymentProcess => channel.Rules.Select(rule => AllPackagesHaveSameFeedType(deploymentProcess, rule, myTransaction)))

                .All(result => result);

            return result;
        }

        /// <summary>
        /// Counts the rule's entries that resolve all the way to a Maven feed, then requires either
        /// none or all of them. For example, 3 entries with 2 Maven feeds and 1 other give 2, which
        /// is neither 0 nor 3, so the check fails. An entry whose action, package reference or feed
        /// cannot be found still counts toward the total, so 2 entries with one Maven and one
        /// unresolved also fail.
        /// </summary>
        bool AllPackagesHaveSameFeedType(DeploymentProcess deploymentProcess, ChannelVersionRule rule, IRawRelationalTransaction myTransaction)
        {
            Ensure.IsNotNull(myTransaction);
            Ensure.IsNotNull(rule);
            Ensure.IsNotNull(deploymentProcess);

            var feedLookup = rule.DeploymentActionPackages
                .Select(actionPackage => new {
                    actionPackage,
                    action = deploymentProcess.FindResolvedAction(actionPackage.DeploymentActionId.Value)
                })
                .Where(a => a.action is not null)
                .Select(a => new
                {
                    a.actionPackage,
                    packageReference = a.action.Packages.FirstOrDefault(package => package.IsMatch(a.actionPackage.PackageReferenceId))
                })
                .Where(a => a.packageReference != null)
                .Select(a => new
                {
                    a.actionPackage,
                    a.packageReference,
                    feed = LookupFeed(a.packageReference.FeedIdOrName)
                })
                .Where(a => a.feed != null)
                .Where(a => a.feed.FeedType == FeedType.Maven)
                .Select(a => a.feed)
                .Count();

            return feedLookup == 0 || feedLookup == rule.DeploymentActionPackages.Count;
        }

        /// <summary>
        /// Goes through the borrowed transaction when one is set, so lookups see the same data as
        /// the loads; otherwise it searches the feed document store.
        /// </summary>
        Feed LookupFeed(FeedIdOrName idOrName)
        {
            if (this.transaction == null) return feedDocumentStore.Find(idOrName);
            return this.transaction.LookupFeed(idOrName);
        }
    }
}
