using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.CoreUtilities.Extensions;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Variables;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables.Special;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Feed = Octopus.Core.Model.Feeds.Feed;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// Converts a deployment action to and from an OCL block labelled with its slug. On export,
    /// server-derived packages and the RunOnServer flag are stripped. On import they are rebuilt,
    /// and step package inputs travel as a separate "inputs" block.
    /// </summary>
    public class DeploymentActionOclConverter  : DefaultBlockOclConverter
    {
        public static readonly string InputsOclName = "inputs";
        private readonly IDocumentStore<Worker, string> workerDocumentStore;
        private readonly IDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        private readonly IStepPackageInputSchemaQuery inputSchemaQuery;
        private readonly StepPackageInputsConverter stepPackageInputsConverter;
        private static readonly string[] IgnoredPropertyNames = { "Id", "Inputs" };

        public DeploymentActionOclConverter(IDocumentStore<Worker, string> workerDocumentStore, IDocumentStore<WorkerPool, string> workerPoolDocumentStore, IStepPackageInputSchemaQuery inputSchemaQuery, StepPackageInputsConverter stepPackageInputsConverter)
        {
            // Only the worker store is wrapped with AsSystemRunner; the worker pool store is used
            // exactly as passed in.
            this.workerDocumentStore = workerDocumentStore.AsSystemRunner();
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.inputSchemaQuery = inputSchemaQuery;
            this.stepPackageInputsConverter = stepPackageInputsConverter;
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(DeploymentAction);
        }

        /// <summary>
        /// Refuses to export an action whose slug or name is blank, because the slug becomes the
        /// block label.
        /// </summary>
        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo propertyInfo, object obj)
        {
            var action = (DeploymentAction)obj;
            if (string.IsNullOrWhiteSpace(action.Slug)) throw new Exception("The slug of the action must be set");
            if (string.IsNullOrWhiteSpace(action.Name)) throw new Exception("The name of the action must be set");

            // Assert that we don't support non variable sensitive properties
            if (action.IsFromStepPackage())
            {
                // A step package input that the schema marks as sensitive may only be exported as
                // a variable expression, since a literal secret would end up in the text file. Any
                // other sensitive path aborts the export and is listed in the message.
                var sensitiveValuePaths = inputSchemaQuery.GetSensitiveValuePaths(action.StepPackageId, action.StepPackageVersion, action.Inputs).ToList();
                var octosttacheSensitiveProperties = sensitiveValuePaths.Where(key => action.Inputs.GetValueAt(key).IsAnOctostacheExpression()).ToList();

                // If there are no sensitive paths, both counts are zero and nothing is checked.
                if (sensitiveValuePaths.Any() && sensitiveValuePaths.Count != octosttacheSensitiveProperties.Count)
                {
                    throw new NotSupportedException("The properties '" + string.Join(",", sensitiveValuePaths.Except(octosttacheSensitiveProperties)) + "' are sensitive and are not variable declarations, which is not currently supported");
                }
            }

            return base.ConvertInternal(context, propertyInfo, obj);
        }

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            var deploymentAction = (DeploymentAction) target;

            // Exactly one label is accepted, so an unlabelled block or an extra label fails rather
            // than being silently ignored.
            if (block.Labels.Count != 1)
            {
                throw new OclException("The block for a deployment action must contain one label: the slug of the action");
            }

            deploymentAction.ChangeSlug(block.Labels[0]);
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
        {
            // The slug is written as the block label rather than as an attribute.
            return new[] {typeof(DeploymentAction).GetProperty("Slug")};
        }

        protected override IReadOnlyList<IOclElement> SetProperties(OclConversionContext context, IEnumerable<IOclElement> elements, object target, IReadOnlyList<PropertyInfo> properties)
        {
            // The base class hands back the elements it could not map to a property. The inputs
            // block is pulled out here and converted separately, and it is removed from the
            // leftovers so it is not reported as unknown.
            var nonProperties = base.SetProperties(context, elements, target, properties);

            var inputsElement = nonProperties.FirstOrDefault(p=>p.Name == InputsOclName);
            if (inputsElement is not null)
            {
                nonProperties = nonProperties.Where(p=>p.Name != InputsOclName).ToList();

                var action = (DeploymentAction) target;
                var json = stepPackageInputsConverter.FromElement(action, inputsElement);
                action.Inputs = new StepPackageInputs(json);
            }

            return nonProperties;
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            // Drops Id, Inputs and anything marked JsonIgnore. Inputs are instead emitted as their
            // own block in GetElements.
            return base.GetProperties(type).Where(ShouldSerialize).ToArray();
        }

        protected override IEnumerable<IOclElement> GetElements(object obj, OclConversionContext context)
        {
            var action = (DeploymentAction) obj;
            // Dehydration mutates the action in place before the base class reads its properties,
            // so the stripped values never reach the output.
            DehydrateDeployReleaseActionPackages(action);
            DehydrateRunOnServerProperty(action);

            var result = base.GetElements(obj, context).ToList();
            // Empty child blocks are removed so that empty collections do not produce empty blocks
            // in the file.
            result.RemoveAll(e => e is OclBlock {Count: 0 });
            
            if (action.IsFromStepPackage())
            {
                var newInputsElements = stepPackageInputsConverter.ToElements(action, (JObject)action.Inputs.Value);
                // Any inputs element the base class produced is replaced, so exactly one inputs
                // block is written.
                result.RemoveWhere(e=>e.Name == InputsOclName);
                result.Add(new OclBlock(InputsOclName, Array.Empty<string>(), newInputsElements));
            }

            return result;
        }

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            var obj = base.FromElement(context, type, element, currentValue);
            if (obj is DeploymentAction deploymentAction)
            {
                // The Id is not stored in the file, so on import it is rebuilt as the slug.
                deploymentAction.Id = deploymentAction.Slug;
                HydrateDeployReleaseActionPackages(deploymentAction);
                HydrateRunOnServerProperty(deploymentAction);
            }

            return obj;
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            if (IgnoredPropertyNames.Contains(property.Name))
                return false;

            var hasJsonIgnore = property.GetCustomAttributes<JsonIgnoreAttribute>().Any();
            if (hasJsonIgnore)
                return false;

            return true;
        }

        // The Deploy-Release action package is now hydrated with a package using the project id as the package ref and the built-in feed as the feed
        // We don't want these in the OCL file so we will remove them and make sure that we not on import
        private void DehydrateDeployReleaseActionPackages(DeploymentAction target)
        {
            if (target.ActionType == SpecialVariables.Action.DeployRelease.ActionTypeName)
            {
                target.Packages.Clear();
            }
        }

        // The project designer shows the RunOnServer toggle as on when the form is first opened and there are no worker pools
        // Therefore the value in the database is actually false since the code hasnt been changed.
        // We only add this to actions when there are actually workers available
        private void DehydrateRunOnServerProperty(DeploymentAction target)
        {
            // The property is removed only when a worker or static pool exists and the action has
            // a worker pool. Hydrate then restores it as "true" from HasWorkerPoolSet.
            if (!WorkersAreAvailable() || !target.HasWorkerPoolSet )
                return;
            
            target.Properties.Remove(SpecialVariables.Action.RunOnServer);
        }

        // Recreate the package that references the server its execution requires. The way deploy release works is it uses the feed used, package id id on the action and the package
        // version/selection (ie releases/<PROJECT ID>/<release id>. Therefore the only thing we need to know at deserialize time is the project id which we have from the action details.
        // As we know the feed (the built-in feed) and the packageId (the project id) two thirds of the operation have been determined. The only part missing is the package version which
        // will is resolved at runtime on the server
        private void HydrateDeployReleaseActionPackages(DeploymentAction target)
        {
            if (target.ActionType != SpecialVariables.Action.DeployRelease.ActionTypeName)
                return;
            
            // This assumes a Deploy Release action always carries the ProjectId property. If it is
            // missing, the indexer lookup fails.
            var projectId = target.Properties[SpecialVariables.Action.DeployRelease.ProjectId].Value;
            var package = new PackageReference(projectId, Feed.BuiltInReleasesBySlug.ToFeedIdOrName(), "NotAcquired");
            target.Packages.Add(package);
        }
        
        // When a deployment action is not run on the server (ie it is not a step template) then RunOnServer is set to false. We only set this where workers are installed
        // Worker installation is somewhat manual so do not set this by default
        private void HydrateRunOnServerProperty(DeploymentAction target)
        {
            // A value already present in the file takes precedence and is never overwritten.
            if(target.Properties.ContainsKey(SpecialVariables.Action.RunOnServer))
                return;

            if (!WorkersAreAvailable())
                return;
            
            // The value is written as lower case "true" or "false", for example True becomes
            // "true".
            target.Properties[SpecialVariables.Action.RunOnServer] = new PropertyValue(target.HasWorkerPoolSet.ToString().ToLower(), isSensitive: false);
        }

        // We only handle the situation when there are actual workers installed. In the situation where there are worker pools but no workers
        // we would also not need to add the property as either the step is going to log an error that there are no workers available or the are
        // going to fail due to not having a package that can run it where it resides (ie deploy release or a linux / windows action being run on another target type).
        private bool WorkersAreAvailable()
        {
            // Counts as available when any worker exists, or when any pool is static. Pools of
            // other types alone do not count.
            return workerDocumentStore.Query().Any() || workerPoolDocumentStore.Query().Any(p => p.WorkerPoolType == WorkerPoolType.StaticWorkerPool);
        }
    }
}
