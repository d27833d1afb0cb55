/*
 * Creates or overwrites the build information stored for one package ID and semantic version
 * within a space. Handle validates the package ID and version, then looks for an existing record
 * with the same package ID and parsed version. Depending on the overwrite mode, it rejects,
 * returns or rewrites the match, or allocates an ID and adds a new record. Map and
 * NormalizeVcsRoot fill the record in place before it is saved. Each write raises a mediator
 * event, and only an overwrite also stores an audit event. A warning is logged for large commit
 * lists before the mapped record and its mode are returned.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.BuildInformation;
using Octopus.Core.DomainEvents;
using Octopus.Core.Extensions;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BuildInformation;
using Octopus.Versioning;
using Octopus.Versioning.Semver;
using Serilog;

namespace Octopus.Core.Features.BuildInformation
{
    public class CreateBuildInformationCommandHandler : IHandleCommand<CreateBuildInformationCommand, CreateBuildInformationResponse>
    {
        private readonly IDocumentStore<BuildInformationPersistenceModel, string> store;
        private readonly IMediator mediator;
        private readonly IOctopusBuildInformationMapper buildInformationMapper;
        private readonly IEventStore eventStore;
        private readonly ILogger logger;

        public CreateBuildInformationCommandHandler(IDocumentStore<BuildInformationPersistenceModel, string> store, IMediator mediator, IOctopusBuildInformationMapper buildInformationMapper, IEventStore eventStore, ILogger logger)
        {
            this.store = store;
            this.mediator = mediator;
            this.buildInformationMapper = buildInformationMapper;
            this.eventStore = eventStore;
            this.logger = logger;
        }

        public async Task<CreateBuildInformationResponse> Handle(CreateBuildInformationCommand request, CancellationToken cancellationToken)
        {
            // An invalid package ID is rejected before the store is touched, so no ID is allocated
            // and no event is raised.
            if (!PackageIdentityValidator.IsValidBuildInfoPackageId(request.PackageId))
            {
                throw new DomainValidationException(new ValidationResult(new[]
                {
                    new ValidationFailure("PackageId", "The package ID contains invalid characters. Examples of valid package IDs include 'MyPackage' and 'MyPackage.Sample'.")
                }));
            }

            // The parsed version is used only for the lookup; a null result means the string is
            // not valid semver.
            var version = VersionFactory.TryCreateSemanticVersion(request.Version, false);

            if (version is null)
            {
                throw new DomainValidationException(new ValidationResult(new[]
                {
                    new ValidationFailure("Version", "The version is invalid. Please supply a valid semver version number.")
                }));
            }

            // Returns null when no record in this space matches both the package ID and the
            // version.
            var existing = await TryGetPackageBuildInformation(request.SpaceId, request.PackageId, version, cancellationToken);

            CreateBuildInformationResponseMode mode;

            if (existing != null)
            {
                // A match is handled by mode: FailIfExists throws, and IgnoreIfExists returns the
                // stored record with no write, event or commit warning. Any other mode falls
                // through and overwrites the record.
                if (request.OverwriteMode == OverwriteMode.FailIfExists)
                    throw new ConflictException("Metadata for the specified Package ID and version already exists. To proceed anyway, specify an overwriteMode of OverwriteExisting or IgnoreIfExists.");

                if (request.OverwriteMode == OverwriteMode.IgnoreIfExists)
                    return new CreateBuildInformationResponse(buildInformationMapper.Map(existing, true), CreateBuildInformationResponseMode.Existing);

                // The existing record is rewritten in place, so its Id and SpaceId stay the same
                // while the package data, version and build information are replaced.
                Map(request.PackageId, request.Version, request.OctopusBuildInformation, existing);
                mode = CreateBuildInformationResponseMode.Modified;

                await store.ForSpace(request.SpaceId).Update(existing, cancellationToken);
                await mediator.RaiseBuildInformationEvent(BuildInformationEventType.Modified, existing.Id, cancellationToken);

                // The audit entry is built only on the overwrite path; newly created records get
                // the mediator event alone.
                var e = Event.Build(EventCategory.BuildInformationModified, request.SpaceId)
                    .AppendReference("Build Information", existing.Id)
                    .Append(" for package ").Append(existing.PackageId)
                    .Append(" version ").Append(existing.Version.ToString())
                    .Append(" was changed");

                await eventStore.StoreAsync(e, cancellationToken);
            }
            else
            {
                // A fresh ID is allocated before the record is built, because the persistence
                // model takes its BuildInformationId at construction.
                var id = await store.AllocateId(cancellationToken);
                existing = new BuildInformationPersistenceModel(request.SpaceId, new Model.Projects.BuildInformationId(id));

                Map(request.PackageId, request.Version, request.OctopusBuildInformation, existing);
                mode = CreateBuildInformationResponseMode.Created;

                await store.ForSpace(request.SpaceId).Add(existing, cancellationToken);
                await mediator.RaiseBuildInformationEvent(BuildInformationEventType.Added, existing.Id, cancellationToken);
            }

            // This runs for both created and modified records.
            LogLargeCommitHistory(existing);

            return new CreateBuildInformationResponse(buildInformationMapper.Map(existing, true), mode);
        }

        /// <summary>
        /// The version is parsed again from the raw request string with SemanticVersion. Handle has
        /// already confirmed that this string is valid semver.
        /// </summary>
        private static void Map(string packageId, string version, CalvaDor.MessageContracts.Features.BuildInformation.OctopusBuildInformation octopusBuildInformation, BuildInformationPersistenceModel buildInformation)
        {
            buildInformation.PackageId = packageId;
            buildInformation.Version = new SemanticVersion(version);
            buildInformation.OctopusBuildInformation = NormalizeVcsRoot(octopusBuildInformation);
        }

        /// <summary>
        /// Mutates the given object and returns the same instance. Only one trailing,
        /// case-sensitive ".git" is removed, so "repo.git" becomes "repo" and "repo.git.git"
        /// becomes "repo.git". A null or empty VcsRoot is left unchanged.
        /// </summary>
        private static CalvaDor.MessageContracts.Features.BuildInformation.OctopusBuildInformation NormalizeVcsRoot(CalvaDor.MessageContracts.Features.BuildInformation.OctopusBuildInformation buildInformation)
        {
            buildInformation.VcsRoot = !string.IsNullOrEmpty(buildInformation.VcsRoot) && buildInformation.VcsRoot.EndsWith(".git")
                ? buildInformation.VcsRoot.Substring(0, buildInformation.VcsRoot.Length - ".git".Length)
                : buildInformation.VcsRoot;

            return buildInformation;
        }

        /// <summary>
        /// The query is scoped to the space, so identical package IDs and versions in other spaces
        /// never match. FirstOrDefaultAsync yields null when nothing matches.
        /// </summary>
        private async Task<BuildInformationPersistenceModel> TryGetPackageBuildInformation(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, string packageId, IVersion version, CancellationToken cancellationToken)
        {
            return await store.ForSpace(spaceId)
                .Query()
                .Where(b => b.PackageId == packageId && b.Version == version)
                .FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// The threshold is inclusive: 200 commits logs a warning and 199 does not. The values go
        /// out as structured properties, not as text in the message.
        /// </summary>
        private void LogLargeCommitHistory(BuildInformationPersistenceModel model)
        {
            var commitCount = model.OctopusBuildInformation.Commits.Length;
            if (commitCount >= 200)
            {
                logger.Warning(
                    "Build information has large commit history ({Commits}, {SpaceId}, {PackageId}, {Version}, {BuildEnvironment})",
                    commitCount,
                    model.SpaceId,
                    model.PackageId,
                    model.Version,
                    model.OctopusBuildInformation.BuildEnvironment
                );
            }
        }
    }
}
