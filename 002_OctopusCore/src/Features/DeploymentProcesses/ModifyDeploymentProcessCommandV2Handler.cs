/*
 * Replaces the step list of a stored deployment process for projects kept either in the database
 * or in Git. Each Handle loads the project and checks that the route matches where the project is
 * stored. The Git path also resolves the ref and sets a commit message, and then both paths call
 * HandleInternal with a project reference. HandleInternal loads the process, rejects frozen or
 * stale-version processes, and builds a V2 resource from the command. It back-fills package
 * properties through ProcessPackageBackwardsCompatibility, updates and validates the model, saves
 * it and returns a V2 resource built from it. The static helpers edit the resource's property
 * dictionaries in place, so they run before UpdateAndValidate reads the resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.DeploymentProcesses
{
    public class ModifyDeploymentProcessCommandV2Handler : IHandleCommand<ModifyDeploymentProcessInDatabaseCommandV2, ModifyDeploymentProcessInDatabaseResponseV2>, IHandleCommand<ModifyDeploymentProcessInGitCommandV2, ModifyDeploymentProcessInGitResponseV2>
    {
        /// <summary>
        /// Builds the returned resource from the saved model, not from the incoming command.
        /// </summary>
        readonly ICreateDeploymentProcessV2ResourceFromDeploymentProcess v2ResourceCreator;
        /// <summary>
        /// Applies the resource onto the loaded model and reports a FluentValidation result.
        /// </summary>
        readonly DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator;
        /// <summary>
        /// Used only to pass through to the package polyfill.
        /// </summary>
        readonly IDocumentStore<Feed, string> feedDocumentStore;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        /// <summary>
        /// Carries the commit message on the Git path; the database path never sets it.
        /// </summary>
        readonly IGitTransactionMetadata gitTransactionMetadata;

        public ModifyDeploymentProcessCommandV2Handler(
            ICreateDeploymentProcessV2ResourceFromDeploymentProcess v2ResourceCreator,
            DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator,
            IDocumentStore<Feed, string> feedDocumentStore,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IGitRefResolver gitRefResolver,
            IGitTransactionMetadata gitTransactionMetadata)
        {
            this.v2ResourceCreator = v2ResourceCreator;
            this.deploymentProcessUpdaterAndValidator = deploymentProcessUpdaterAndValidator;
            this.feedDocumentStore = feedDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
        }

        public async Task<ModifyDeploymentProcessInDatabaseResponseV2> Handle(ModifyDeploymentProcessInDatabaseCommandV2 command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            // The project is loaded and checked before any process lookup, so a wrong route fails
            // without touching the process.
            project.ThrowNonVersionControlledRouteErrorIfInGit();

            return new ModifyDeploymentProcessInDatabaseResponseV2(
                await HandleInternal(new DatabaseProjectReference(project), command, cancellationToken)
            );
        }

        public async Task<ModifyDeploymentProcessInGitResponseV2> Handle(ModifyDeploymentProcessInGitCommandV2 command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The resolved ref, not the raw command.GitRef, is what reaches HandleInternal through
            // GitProjectReference.
            var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);

            // A null or whitespace-only description such as "   " falls back to "Update deployment
            // process"; a description such as "Reorder steps" is used as given.
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription.NullIfNullOrWhitespace()
                                                     ?? "Update deployment process");

            return new ModifyDeploymentProcessInGitResponseV2(
                await HandleInternal(new GitProjectReference(project, gitRef), command, cancellationToken)
            );
        }

        private async Task<DeploymentProcessV2Resource> HandleInternal(ProjectReference projectReference, IModifyDeploymentProcessCommandV2 command, CancellationToken cancellationToken)
        {
            // The reference supplies the process identifier, which lets one method serve both
            // storage kinds.
            var deploymentProcess = await deploymentProcessDocumentStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
            if (deploymentProcess.IsFrozen)
            {
                throw new ProcessIsFrozenException();
            }
            // Optimistic concurrency check: if the stored version is 5 and the command carries 4,
            // the request throws and nothing is changed or saved.
            if (deploymentProcess.Version != command.Version)
            {
                throw new ProcessVersionIsOutdatedException();
            }

            // No Id is set on this resource; the loaded model identifies the process that is
            // updated.
            var deploymentProcessResource = new DeploymentProcessV2Resource
            {
                SpaceId = command.SpaceId,
                ProjectId = command.ProjectId,
                Version = command.Version,
                LastSnapshotId = command.LastSnapshotId
            };

            // The resource takes exactly the command's steps, so steps that are left out of the
            // command are absent from what is validated.
            deploymentProcessResource.Steps.ReplaceAll(command.Steps);

            // Must run before validation because it rewrites action and package properties on this
            // resource.
            ProcessPackageBackwardsCompatibility.PolyfillActionPackageProperties(deploymentProcessResource, deploymentProcess, feedDocumentStore);

            // The model is the object changed here, and it is the object saved afterwards.
            var validationResult = await deploymentProcessUpdaterAndValidator.UpdateAndValidate(deploymentProcess, deploymentProcessResource, projectReference, cancellationToken);

            // An invalid result throws before Update, so a failed validation is never persisted.
            if (!validationResult.IsValid)
            {
                throw new DomainValidationException(validationResult);
            }

            await deploymentProcessDocumentStore.Update(deploymentProcess, cancellationToken);

            // The response reflects the model after saving, including anything UpdateAndValidate
            // changed.
            return v2ResourceCreator.Create(deploymentProcess);
        }
    }

    public static partial class ProcessPackageBackwardsCompatibility
    {
        /// <summary>
        /// Only actions inside DeploymentStepResource steps are visited, and other step kinds are
        /// left untouched. For each action, three current and deprecated property pairs are
        /// reconciled, then deferred package parameters are resolved, and finally the remaining
        /// package polyfill runs with the matching model action.
        /// </summary>
        public static void PolyfillActionPackageProperties(IProcessV2Resource resource, IProcess model, IDocumentStore<Feed, string> feedDocumentStore)
        {
            foreach (var deploymentAction in resource.Steps.OfType<DeploymentStepResource>().SelectMany(step => step.Actions))
            {
                SyncDeprecatedProperties(deploymentAction.Properties,
                    Octopus.Variables.Special.SpecialVariables.Action.Package.PackageId,
                    Octopus.Variables.Special.SpecialVariables.Action.Package.NuGetPackageId);

                SyncDeprecatedProperties(deploymentAction.Properties,
                    Octopus.Variables.Special.SpecialVariables.Action.Package.PackageVersion,
                    Octopus.Variables.Special.SpecialVariables.Action.Package.NuGetPackageVersion);

                SyncDeprecatedProperties(deploymentAction.Properties,
                    Octopus.Variables.Special.SpecialVariables.Action.Package.FeedId,
                    Octopus.Variables.Special.SpecialVariables.Action.Package.NuGetFeedId);

                // A new action with no match in the model yields null, and two model actions
                // sharing the Id make SingleOrDefault throw.
                var deploymentActionModel = model.AllActions.SingleOrDefault(x => x.Id == deploymentAction.Id);

                // Runs after the deprecated-property sync above, so PackageId and FeedId values
                // written here are not copied back to the NuGet-named keys.
                SynchronizePackagesWithPackageParameters(deploymentAction);

                DeploymentActionPackageBackwardsCompatibility.PolyfillPackagesFromResource(feedDocumentStore, deploymentAction, deploymentActionModel);
            }
        }

        /// <summary>
        /// The current key wins when both keys exist. For example, {NuGetPackageId: "A"} becomes
        /// both keys "A", and {PackageId: "B", NuGetPackageId: "A"} becomes both "B". When only the
        /// current key exists, nothing changes.
        /// </summary>
        public static void SyncDeprecatedProperties(
            System.Collections.Generic.IDictionary<string, PropertyValueResource> properties,
            string currentVariable,
            string deprecatedVariable)
        {
            if (!properties.ContainsKey(deprecatedVariable))
            {
                return;
            }

            if (properties.ContainsKey(currentVariable))
            {
                properties[deprecatedVariable] = properties[currentVariable];
            }
            else
            {
                properties[currentVariable] = properties[deprecatedVariable];
            }
        }

        /// <summary>
        /// For packages with PackageSelectionMode=deferred that name a package parameter via
        /// PackageParameterName, reads the parameter's PackageReference JSON value from the
        /// action's properties and copies the package id and feed into the package reference.
        /// </summary>
        static void SynchronizePackagesWithPackageParameters(DeploymentActionResource? deploymentAction)
        {
            // A null action, null Packages or an empty package list leaves everything unchanged.
            if (deploymentAction?.Packages == null || !deploymentAction.Packages.Any())
                return;

            // Only packages whose selection-mode property equals "deferred" are processed;
            // packages without that property are skipped.
            var deferredPackages = deploymentAction.Packages.Where(p =>
                p.Properties.TryGetValue(Octopus.Variables.Special.SpecialVariables.Action.Package.PackageSelectionMode, out var mode)
                && mode == "deferred"
            ).ToArray();

            if (!deferredPackages.Any())
                return;

            foreach (var packageRef in deferredPackages)
            {
                // Both conditions are needed: the package must name a parameter, and the action
                // must hold a property under that name; otherwise the package is skipped.
                if (packageRef.Properties.TryGetValue(
                        Octopus.Variables.Special.SpecialVariables.Action.Package.PackageParameterName,
                        out var paramName)
                    && deploymentAction.Properties.TryGetValue(paramName, out var paramValue))
                {
                    try
                    {
                        // The parameter's stored value is treated as a JSON package reference.
                        var package = Newtonsoft.Json.JsonConvert.DeserializeObject<CalvaDor.Extensibility.HostServices.Model.PackageReference>(
                            paramValue.Value,
                            Octopus.Core.Serialization.JsonSerialization.GetBasicWebResponseSerializerSettings());

                        if (package != null)
                        {
                            // Only the package id and feed are copied; other fields on the package
                            // reference keep their values.
                            packageRef.PackageId = package.PackageId;
                            packageRef.FeedIdOrName = package.FeedIdOrName;

                            // For the primary package, the action-level PackageId and FeedId
                            // properties are overwritten with the values just copied, keeping the
                            // action and package in agreement.
                            if (packageRef.IsPrimaryPackage)
                            {
                                SyncPrimaryPackageProperties(deploymentAction.Properties,
                                    Octopus.Variables.Special.SpecialVariables.Action.Package.PackageId,
                                    packageRef.PackageId);
                                SyncPrimaryPackageProperties(deploymentAction.Properties,
                                    Octopus.Variables.Special.SpecialVariables.Action.Package.FeedId,
                                    packageRef.FeedIdOrName?.Value);
                            }
                        }
                    }
                    catch
                    {
                        // If the parameter value isn't a valid package reference JSON,
                        // leave the package as-is rather than failing the request
                    }
                }
            }
        }

        /// <summary>
        /// Writes the value whether or not the key exists, and a null value is passed through as-is
        /// via the null-forgiving operator.
        /// </summary>
        static void SyncPrimaryPackageProperties(
            System.Collections.Generic.IDictionary<string, PropertyValueResource> properties,
            string variable,
            string? value)
        {
            if (properties.ContainsKey(variable))
            {
                properties[variable] = new PropertyValueResource(value!);
            }
            else
            {
                properties.Add(variable, new PropertyValueResource(value!));
            }
        }
    }
}
