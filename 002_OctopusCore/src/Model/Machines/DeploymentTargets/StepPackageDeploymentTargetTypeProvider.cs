/*
 * StepPackageDeploymentTargetTypeProvider adapts a DeploymentTargetStepPackage to
 * IDeploymentTargetTypeProvider. Type, version, description, categories, prerelease and discovery
 * support are read through from the package on each access. Validation is a NullValidator. Asking
 * for the health check or discovery handler throws, so callers must use the action handler
 * registry instead. GetFeatureUsage reports one count of endpoints for this package's type, and
 * the endpoint mapper is resolved from the lifetime scope the caller passes in.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.StepPackages;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public class StepPackageDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        readonly DeploymentTargetStepPackage stepPackage;

        public StepPackageDeploymentTargetTypeProvider(DeploymentTargetStepPackage stepPackage)
        {
            this.stepPackage = stepPackage;
            Validator = new NullValidator();
            // Select is deferred, so new AccountType objects are built each time the sequence is
            // enumerated.
            SupportedAccountTypes = stepPackage.SupportedAccountTypes.Select(value => new AccountType(value));
        }

        /// <summary>
        /// A new DeploymentTargetType is built on each read from the package id and display name.
        /// </summary>
        public DeploymentTargetType DeploymentTargetType => new(this.stepPackage.Identifier.Id, stepPackage.Metadata.Name);
        public string Version => stepPackage.Identifier.Version.ToString();
        public string Description => stepPackage.Metadata.Description;
        public string[] Categories => stepPackage.Metadata.Categories;
        public bool Prerelease => stepPackage.Metadata.Prerelease;
        public bool SupportsDiscovery => stepPackage.SupportsDiscovery;
        public System.Type ApiType => typeof(StepPackageEndpointResource);
        /// <summary>
        /// Throws on any read, including reflection or serialization that touches the property.
        /// </summary>
        public IActionHandler HealthCheckActionHandlerForTargetType =>
            throw new System.InvalidOperationException("Health check action handlers for step packages must be obtained from the action handler registry, so that latest minor version is used.");
        public IActionHandler DiscoveryActionHandlerForTargetType =>
            throw new System.InvalidOperationException("Discovery action handlers for step packages must be obtained from the action handler registry, so that latest minor version is used.");
        public IValidator Validator { get; }
        public IEnumerable<AccountType> SupportedAccountTypes { get; }
        /// <summary>
        /// Null: this target type offers no handler for create-target service messages.
        /// </summary>
        public ICreateTargetServiceMessageHandler? CreateTargetServiceMessageHandler => null;

        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Filters the context's step package endpoints to those whose type id equals this
            // package's id.
            var stepPackageEndpoints = context.GetEndpoints<StepPackageEndpoint>()
                .Where(x => x.DeploymentTargetTypeId == stepPackage.Identifier.Id);
            // Yields exactly one pair; e.g. three matching endpoints give (package id, 3), and
            // none give (package id, 0).
            yield return (stepPackage.Identifier.Id, stepPackageEndpoints.Count());
        }

        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
        {
            // Resolved from the given scope on every call, so the mapper's lifetime follows that
            // scope.
            return lifetimeScope.Resolve<StepPackageEndpointMapper>();
        }
    }
}
