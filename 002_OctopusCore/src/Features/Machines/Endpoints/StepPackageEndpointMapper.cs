/*
 * Converts step package endpoints between the stored model and the API resource, and keeps their
 * step package version and inputs in line with what the registries report. Reading a model adds a
 * logo link when a matching action handler exists. It also upgrades the reported version and
 * inputs to the latest registered package without changing the model. Writing a resource keeps the
 * existing endpoint's stored version, inputs and related documents. EnrichModel then merges in the
 * submitted inputs and migrates them when the submitted major version is higher.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class StepPackageEndpointMapper : IMapEndpoint
    {
        readonly IStepPackageInputsMigrator migrator;
        readonly IStepPackageInputsMapper stepPackageInputsMapper;
        readonly IStepPackageRegistry stepPackageRegistry;
        readonly IStepPackageActionHandlerRegistry actionHandlerRegistry;

        public StepPackageEndpointMapper(IStepPackageInputsMigrator migrator,
            IStepPackageInputsMapper stepPackageInputsMapper,
            IStepPackageRegistry stepPackageRegistry,
            IStepPackageActionHandlerRegistry actionHandlerRegistry)
        {
            this.migrator = migrator;
            this.stepPackageInputsMapper = stepPackageInputsMapper;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.stepPackageRegistry = stepPackageRegistry;
        }

        public async ValueTask<EndpointResource> MapToResource(global::CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint model, CancellationToken cancellationToken)
        {
            // Direct cast, so any other endpoint model throws InvalidCastException here.
            var stepPackageEndpoint = (StepPackageEndpoint) model;

            var resource = new StepPackageEndpointResource
            {
                DeploymentTargetTypeId = stepPackageEndpoint.DeploymentTargetTypeId,
                DefaultWorkerPoolId = stepPackageEndpoint.DefaultWorkerPoolId
            };

            await EnrichResource(stepPackageEndpoint, resource, cancellationToken);

            return resource;
        }

        public async ValueTask<global::CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint> CreateModel(EndpointResource resource,
            global::CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint existing,
            CancellationToken cancellationToken)
        {
            var sourceEndpoint = MapEndpointHelper.CastEndpointResource<StepPackageEndpointResource>(resource);
            // A null existing endpoint means creation, and then version and inputs come only from
            // the resource.
            var sourceExisting = existing != null ? MapEndpointHelper.CastEndpoint<StepPackageEndpoint>(existing) : null;
            var model = new StepPackageEndpoint
            {
                DeploymentTargetTypeId = sourceEndpoint.DeploymentTargetTypeId,
                StepPackageVersion = sourceExisting != null ? sourceExisting.StepPackageVersion : sourceEndpoint.StepPackageVersion?.Trim(),
                DefaultWorkerPoolId = sourceEndpoint.DefaultWorkerPoolId,
                Inputs = sourceExisting?.Inputs
            };
            if (sourceExisting != null)
            {
                // Related document ids are carried over from the existing endpoint so updating
                // does not drop them.
                model.RelatedDocumentIds.AddRange(sourceExisting.RelatedDocumentIds);
            }

            await EnrichModel(model, sourceEndpoint, cancellationToken);

            return model;
        }

        async ValueTask EnrichModel(StepPackageEndpoint model, StepPackageEndpointResource resource, CancellationToken cancellationToken)
        {
            // When IsFromStepPackage is false, the submitted inputs and version are taken as
            // given, with no migration or merge.
            if (!model.IsFromStepPackage())
            {
                model.Inputs = new StepPackageInputs(resource.Inputs.Value);
                model.StepPackageVersion = resource.StepPackageVersion;
            }
            else
            {
                var inputs = model.Inputs;

                var version = resource.StepPackageVersion;
                var oldMajor = new SemanticVersion(model.StepPackageVersion).Major;
                var latestMajor = new SemanticVersion(resource.StepPackageVersion).Major;

                // Example: stored 1.4.0 and submitted 2.1.0 gives majors 1 and 2, so stored inputs
                // are migrated to major 2 and the migrated version is used. Stored 1.4.0 and
                // submitted 1.6.0 skips migration and keeps version 1.6.0.
                if (latestMajor > oldMajor)
                {
                    var result = await migrator.Migrate(model.StepPackageId, model.StepPackageVersion, latestMajor, model.Inputs, cancellationToken);
                    inputs = result.Inputs;
                    version = result.Version;
                }

                var resourcedInputs = new StepPackageInputs(resource.Inputs.Value);
                // The submitted inputs are combined with the stored or migrated inputs by the
                // inputs mapper for the final version.
                model.Inputs = stepPackageInputsMapper.Map(model.StepPackageId, version, resourcedInputs, inputs);
                model.StepPackageVersion = version;
            }
        }

        internal async ValueTask EnrichResource(StepPackageEndpoint model, StepPackageEndpointResource resource, CancellationToken cancellationToken)
        {
            // A handler must match both id and exact version string, so a stored version with no
            // registered handler gets no logo link.
            var actionHandler = actionHandlerRegistry.ActionHandlers.FirstOrDefault(x => x.Id == model.DeploymentTargetTypeId && x.Version == model.StepPackageVersion);

            if (actionHandler != null)
            {
                resource.Links.Add("Logo", $"/api/steps/deploymenttargets/{actionHandler.Id}/{actionHandler.Version}/logo");
            }

            await MapVersionAndInputs(model, resource, cancellationToken);
        }

        /// <summary>
        /// Only the resource is changed here; the model keeps its saved version, which is still
        /// reported as LastSavedStepPackageVersion.
        /// </summary>
        async ValueTask MapVersionAndInputs(StepPackageEndpoint model, StepPackageEndpointResource resource, CancellationToken cancellationToken)
        {
            resource.LastSavedStepPackageVersion = model.StepPackageVersion;
            var latestStepPackageVersion = stepPackageRegistry.GetLatest(model.StepPackageId)?.Version;
            var storedVersion = SemVerFactory.CreateVersion(model.StepPackageVersion);

            // No registered package, or a stored version at or above the latest, reports the
            // stored version and inputs unchanged.
            if (latestStepPackageVersion == null || latestStepPackageVersion <= storedVersion)
            {
                resource.Inputs = model.Inputs == null ? null : new StepPackageInputsResource(model.Inputs.Value);
                resource.StepPackageVersion = model.StepPackageVersion;
            }
            else if (latestStepPackageVersion.Major == storedVersion.Major)
            {
                resource.Inputs = model.Inputs == null ? null : new StepPackageInputsResource(model.Inputs.Value);
                resource.StepPackageVersion = latestStepPackageVersion.ToString();
            }
            else
            {
                // Example: stored 1.2.0 and latest 2.0.0 differ in major, so inputs are migrated
                // to major 2 for display and the migrated version is reported.
                var result = await migrator.Migrate(model.StepPackageId, model.StepPackageVersion, latestStepPackageVersion.Major, model.Inputs, cancellationToken);
                resource.Inputs = model.Inputs == null ? null : new StepPackageInputsResource(result.Inputs.Value);
                resource.StepPackageVersion = result.Version;
            }
        }
    }
}
