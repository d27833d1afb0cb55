/*
 * Converts deployment action package references between their name-based resource form and their
 * id-based model form by looking them up in a project's deployment process. MapToIds resolves each
 * action by id, then by name, and then the package on that action; MapToNames goes the other way
 * using action ids only. Both batch overloads load the process through GetProcess, which caches it
 * on the instance. The single-item overloads wrap one item in an array and unwrap the result with
 * Single. An item that cannot be resolved throws, so a partial list is never returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Mapping
{
    public class DeploymentActionPackageNameMapper : IDeploymentActionPackageNameMapper
    {
        readonly IOctopusRelationalStore relationalStore;
        /// <summary>
        /// Set on the first GetProcess call and then returned by every later call on this instance.
        /// </summary>
        DeploymentProcess deploymentProcess;

        public DeploymentActionPackageNameMapper(IOctopusRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }

        public DeploymentActionPackage MapToIds(string projectId, DeploymentActionPackageResource deploymentActionPackageResource)
        {
            return MapToIds(projectId, new[] { deploymentActionPackageResource }).Single();
        }

        public IList<DeploymentActionPackage> MapToIds(string projectId, IEnumerable<DeploymentActionPackageResource> deploymentActionPackageResources)
        {
            var process = GetProcess(projectId);

            // Both maps are case-insensitive, and ToDictionary throws ArgumentException if two
            // actions share an id or a name, including names that differ only in case.
            var actionIdMap = process.AllActions
                .ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);
            var actionNameMap = process.AllActions
                .ToDictionary(a => a.Name, a => a, StringComparer.OrdinalIgnoreCase);

            var deploymentActionPackages = new List<DeploymentActionPackage>();
            foreach (var deploymentActionPackageResource in deploymentActionPackageResources)
            {
                // The id map is tried first, so a value that is one action's id and another
                // action's name resolves to the action with that id; a failed package lookup falls
                // through to the throw below.
                if (actionIdMap.TryGetValue(deploymentActionPackageResource.DeploymentAction, out var action)
                    || actionNameMap.TryGetValue(deploymentActionPackageResource.DeploymentAction, out action))
                {
                    PackageReference reference;
                    if (action.Packages.TryGetByIdOrName(deploymentActionPackageResource.PackageReference, out reference))
                    {
                        deploymentActionPackages.Add(new DeploymentActionPackage(action.Id, reference.Id));
                        continue;
                    }
                }
                // The quoted part is dropped for a null or empty reference: with PackageReference
                // web the message reads Unable to find package reference 'web' on deployment
                // action ..., and with none it reads Unable to find package reference  on
                // deployment action ..., with two spaces.
                throw new Exception("Unable to find package reference " +
                                    (string.IsNullOrEmpty(deploymentActionPackageResource.PackageReference)
                                        ? ""
                                        : "'" + deploymentActionPackageResource.PackageReference + "'") +
                                    " on deployment action " + deploymentActionPackageResource.DeploymentAction +
                                    " in project " + projectId);
            }

            return deploymentActionPackages;
        }

        public DeploymentActionPackageResource MapToNames(string projectId, DeploymentActionPackage model)
        {
            return MapToNames(projectId, new[] { model }).Single();
        }

        public IList<DeploymentActionPackageResource> MapToNames(string projectId, IEnumerable<DeploymentActionPackage> models)
        {
            var actionMap = GetProcess(projectId).AllActions.ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);

            var resources = new List<DeploymentActionPackageResource>();
            foreach (var model in models)
            {
                DeploymentAction action;
                if (actionMap.TryGetValue(model.DeploymentActionId, out action) == false)
                {
                    throw new Exception($"Could not find deployment action with ID '{model.DeploymentActionId ?? "null"}' on project '{projectId}'");
                }

                // Actions that deploy a release get a resource with no PackageReference, and
                // model.PackageReferenceId is not read for them.
                if (action.IsDeployReleaseAction())
                {
                    resources.Add(new DeploymentActionPackageResource
                    {
                        DeploymentAction = action.Name
                    });
                }
                else
                {
                    // GetById is called without a prior check, so the model's package id is
                    // expected to exist on the action.
                    resources.Add(new DeploymentActionPackageResource
                    {
                        DeploymentAction = action.Name,
                        PackageReference = action.Packages.GetById(model.PackageReferenceId).Name
                    });
                }
            }

            return resources;
        }

        /// <summary>
        /// Loads the non-frozen deployment process owned by projectId and takes the first match. A
        /// transaction is begun and disposed on every call, even when the cached process is
        /// returned without querying.
        /// </summary>
        DeploymentProcess GetProcess(string projectId)
        {
            using (var transaction = relationalStore.BeginTransaction())
            {
                var query = transaction.AsUserWithAllPermissions().Query<DeploymentProcess>().Where("IsFrozen = 0");
                return deploymentProcess ?? (deploymentProcess = query.Where("OwnerId = @projectId").Parameter("projectId", projectId).First());
            }
        }
    }
}
