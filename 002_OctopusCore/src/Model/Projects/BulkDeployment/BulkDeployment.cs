/*
 * Holds one bulk deployment request: a release of a project in a space, split into rows per
 * environment or per tenant, plus shared options such as form values, skipped actions, guided
 * failure and queue times. The public constructor chains to the private one for the scalar fields,
 * then fills the JSON-backed values and runs three checks in a fixed order; a failed check throws
 * DomainValidationException. The rows, form values, skip actions and debug mode live in the nested
 * JsonColumn, which the entity configuration maps as one property. After creation, rows are marked
 * complete one at a time, and the user and task ids can be replaced when the work is retried.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Auditing;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Projects.BulkDeployment
{
    [SkipAutomaticAuditing]
    public class BulkDeployment : IId<BulkDeploymentId>, ICanBePersisted, IMayHaveSpace, IAmExcludedFromAuditFilterDocumentTypes
    {
        public BulkDeployment(
            BulkDeploymentId id,
            List<BulkRequestedDeployment> requestedDeployments,
            ServerTaskId taskId,
            UserId userId,
            ReleaseId releaseId,
            ProjectId projectId,
            SpaceId spaceId,
            Dictionary<string, string> formValues,
            IReadOnlyList<string> skipActions,
            bool forcePackageDownload,
            bool forcePackageRedeployment,
            bool useGuidedFailure,
            Core.Model.Projects.DebugMode.DebugMode debugMode,
            DateTimeOffset? queueTime,
            DateTimeOffset? queueTimeExpiry
        ) : this(
            id,
            taskId,
            userId,
            releaseId,
            projectId,
            spaceId,
            forcePackageDownload,
            forcePackageRedeployment,
            useGuidedFailure,
            queueTime,
            queueTimeExpiry
        )
        {
            // These setters write into Json, whose field initialiser has already run, so Json is
            // never null here; RequestedDeployments and SkipActions are copied into new lists,
            // FormValues is stored as given.
            FormValues = formValues;
            SkipActions = skipActions;
            RequestedDeployments = requestedDeployments;
            DebugMode = debugMode;

            // The order decides which error is reported: uniqueness is checked first, so rows
            // (Env-1, null) and (Env-1, null) fail as duplicates. An empty list passes all three
            // checks, because it counts as untenanted and 0 distinct values equals 0 rows.
            EnsureUniqueRequestedDeployments();
            EnsureTenantedDeploymentsHasSingleEnvironment();
            EnsureTenantedDeploymentsHasNonNullTenants();
        }

        /// <summary>
        /// Backing store for the four [NotMapped] properties below, and the one property the entity
        /// configuration maps by the name "Json", so renaming it breaks that mapping.
        /// </summary>
        JsonColumn Json { get; set; } = new();

        /// <summary>
        /// Shape serialised into the JSON column. DeepClone gives new lists, a new dictionary and
        /// cloned rows, so changes to the clone do not reach this column's collections.
        /// </summary>
        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public List<BulkRequestedDeployment> RequestedDeployments { get; set; }
            public Dictionary<string, string> FormValues { get; set; }
            public List<string> SkipActions { get; set; }
            public Core.Model.Projects.DebugMode.DebugMode DebugMode { get; set; }

            public JsonColumn DeepClone() => new()
            {
                RequestedDeployments = RequestedDeployments.Select(x => x.DeepClone()).ToList(),
                FormValues = new Dictionary<string, string>(FormValues),
                DebugMode = DebugMode,
                SkipActions = SkipActions.ToList()
            };
        }


        /// <summary>
        /// Sets only the scalar values; the Json members stay unset until the public constructor
        /// fills them.
        /// </summary>
        BulkDeployment(
            BulkDeploymentId id,
            ServerTaskId taskId,
            UserId userId,
            ReleaseId releaseId,
            ProjectId projectId,
            SpaceId spaceId,
            bool forcePackageDownload,
            bool forcePackageRedeployment,
            bool useGuidedFailure,
            DateTimeOffset? queueTime,
            DateTimeOffset? queueTimeExpiry)
        {
            Id = id;
            TaskId = taskId;
            UserId = userId;
            ReleaseId = releaseId;
            ProjectId = projectId;
            SpaceId = spaceId;
            ForcePackageDownload = forcePackageDownload;
            ForcePackageRedeployment = forcePackageRedeployment;
            UseGuidedFailure = useGuidedFailure;
            QueueTime = queueTime;
            QueueTimeExpiry = queueTimeExpiry;
        }
        
        /// <summary>
        /// The uniqueness key depends on the mode: tenanted sets compare TenantId, others compare
        /// EnvironmentId. Example: (Env-1, T1), (Env-2, T1) is tenanted with 1 distinct tenant for
        /// 2 rows, so it throws; (Env-1, null), (Env-2, null) has 2 distinct environments for 2
        /// rows and passes.
        /// </summary>
        void EnsureUniqueRequestedDeployments()
        {
            var distinctCount = IsTenantedDeployments
                ? RequestedDeployments.DistinctBy(x => x.TenantId).Count()
                : RequestedDeployments.DistinctBy(x => x.EnvironmentId).Count();

            if (distinctCount == RequestedDeployments.Count) return;

            var exception = new ValidationFailure(
                nameof(RequestedDeployments),
                "Requested deployments must be unique across environments and tenants"
            );

            throw new DomainValidationException(new ValidationResult(new[] { exception }));
        }

        /// <summary>
        /// Runs last. Because one non-null TenantId makes the set tenanted, a mix such as (Env-1,
        /// T1), (Env-1, null) passes the earlier checks (2 distinct tenant values, one environment)
        /// and is rejected here.
        /// </summary>
        void EnsureTenantedDeploymentsHasNonNullTenants()
        {
            if (!IsTenantedDeployments)
            {
                return;
            }

            if (!RequestedDeployments.Any(x => x.TenantId == null))
            {
                return;
            }

            var exception = new ValidationFailure(
                nameof(RequestedDeployments),
                "Tenanted deployments must have have all Tenant Ids specified"
            );

            throw new DomainValidationException(new ValidationResult(new[] { exception }));
        }
        
        /// <summary>
        /// In tenanted mode all rows must share one environment; (Env-1, T1), (Env-2, T2) gives two
        /// distinct values and throws. It reads EnvironmentId.Value, so each row needs a non-null
        /// EnvironmentId.
        /// </summary>
        void EnsureTenantedDeploymentsHasSingleEnvironment()
        {
            if (!IsTenantedDeployments)
            {
                return;
            }

            var environmentIds = RequestedDeployments.Select(x => x.EnvironmentId.Value).Distinct();
            
            if (environmentIds.Count() != 1)
            {
                var exception = new ValidationFailure(
                    nameof(RequestedDeployments),
                    "Tenanted deployments are only supported for a single environment."
                );

                throw new DomainValidationException(new ValidationResult(new[] { exception }));
            }
        }
        
        public BulkDeploymentId Id { get; private set; }

        /// <summary>
        /// The getter returns the list held in Json, so a row changed through it, as
        /// MarkCreationAsCompleteFor does, changes the stored column.
        /// </summary>
        [NotMapped]
        public IReadOnlyList<BulkRequestedDeployment> RequestedDeployments
        {
            get => Json.RequestedDeployments;
            private set => Json.RequestedDeployments = value.ToList();
        }
        
        /// <summary>
        /// Rows not yet marked created; a new list is built on every read.
        /// </summary>
        [NotMapped]
        public IReadOnlyList<BulkRequestedDeployment> RemainingRequestedDeployments => RequestedDeployments
            .Where(rd => !rd.HasCreationSucceeded).ToList();
        
        public ReleaseId ReleaseId { get; private set; }

        public ProjectId ProjectId { get; private set; }

        public SpaceId SpaceId { get; private set; }
        
        public ServerTaskId TaskId { get; private set; }

        public UserId UserId { get; private set; }

        public bool ForcePackageDownload { get; private set; }
        public bool ForcePackageRedeployment { get; private set; }

        /// <summary>
        /// Stored without a copy, so the caller's dictionary and this entity share one instance.
        /// </summary>
        [NotMapped]
        public Dictionary<string, string> FormValues
        {
            get => Json.FormValues;
            private set => Json.FormValues = value;
        }

        public bool UseGuidedFailure { get; private set; }

        [NotMapped]
        public Core.Model.Projects.DebugMode.DebugMode DebugMode
        {
            get => Json.DebugMode;
            private set => Json.DebugMode = value;
        }

        /// <summary>
        /// The setter copies into a new List because JsonColumn holds a List&lt;string&gt;, not a
        /// read-only list.
        /// </summary>
        [NotMapped]
        public IReadOnlyList<string> SkipActions
        {
            get => Json.SkipActions;
            private set => Json.SkipActions = value.ToList();
        }

        public DateTimeOffset? QueueTime { get; private set; }
        public DateTimeOffset? QueueTimeExpiry { get; private set; }

        /// <summary>
        /// One row with a TenantId makes the whole set tenanted, which switches the uniqueness key
        /// and adds the environment and tenant checks.
        /// </summary>
        public bool IsTenantedDeployments => RequestedDeployments.Any(rd => rd.TenantId is not null);
        
        /// <summary>
        /// True only for a partial retry: with 3 rows and 1 marked created it is true; with 0 or 3
        /// created it is false.
        /// </summary>
        public bool SubsetOfDeploymentsBeingRetried => RequestedDeployments.Any(rd => rd.HasCreationSucceeded) && RemainingRequestedDeployments.Count > 0;

        public int NumberOfDeploymentsRemaining => RemainingRequestedDeployments.Count;
        public int TotalRequestedDeployments => RequestedDeployments.Count;

        /// <summary>
        /// Plain overwrite with no checks; the retry handler calls it when the current principal
        /// differs from the stored user.
        /// </summary>
        public void ChangeUserIdToRetryingUser(UserId userId)
        {
            UserId = userId;
        }

        public void ChangeToRetryingServerTask(ServerTaskId serverTaskId)
        {
            TaskId = serverTaskId;
        }

        /// <summary>
        /// Tenanted sets have a single environment by construction, so only the first row's is
        /// returned; untenanted sets return each row's environment, already distinct by the
        /// uniqueness check.
        /// </summary>
        public IEnumerable<DeploymentEnvironmentId> GetDeploymentEnvironments()
        {
            return IsTenantedDeployments
                ? RequestedDeployments.Take(1).Select(x => x.EnvironmentId)
                : RequestedDeployments.Select(x => x.EnvironmentId);
        }
        
        /// <summary>
        /// Untenanted sets yield nothing here, since each of their TenantIds is null.
        /// </summary>
        public IEnumerable<TenantId> GetDeploymentTenantIds() => RequestedDeployments.Select(e => e.TenantId).WhereNotNull();

        /// <summary>
        /// Matches the stored row by TenantId and EnvironmentId, so the argument may be a different
        /// instance such as a clone. The constructor checks make that pair unique, so
        /// SingleOrDefault finds at most one. The row is changed in place and nothing is saved
        /// here.
        /// </summary>
        public void MarkCreationAsCompleteFor(BulkRequestedDeployment bulkRequestedDeployment)
        {
            var deployment = RequestedDeployments.SingleOrDefault(rd => rd.TenantId == bulkRequestedDeployment.TenantId && rd.EnvironmentId == bulkRequestedDeployment.EnvironmentId);
            if (deployment == null)
            {
                throw new DomainException("Creation cannot be completed for requested deployment. Requested deployment not found.");
            }
            deployment.CreationComplete();
        }
    }
}
