/*
 * Decides who owns a variable set and runs the caller's callback for that owner type. UsingOwner
 * looks up, or builds once, an OwnerApplier for the set's OwnerId. On a miss it loads the owner
 * entity, picking the kind from OwnerType and using a query executor from
 * AsUserWithAllPermissions. The OwnerApplier then passes that entity to the one matching callback.
 * Loaded owners are cached on this instance, so a later set with the same OwnerId reuses the
 * entity from the first load.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class VariableSetOwnerProvider
    {
        /// <summary>
        /// Keyed by owner id alone, not by owner type. Entries are only added, never removed, so
        /// the cache grows for the life of this provider instance.
        /// </summary>
        readonly Dictionary<string, OwnerApplier> ownerAppliers = new Dictionary<string, OwnerApplier>();

        /// <summary>
        /// Exactly one of the five callbacks runs, and its result is returned unchanged. Which one
        /// runs depends on the OwnerType seen when this OwnerId was first looked up, not on later
        /// calls.
        /// </summary>
        public T UsingOwner<T>(
            VariableSet variableSet,
            IOctopusQueryExecutor queryExecutor,
            Func<Project, T> whenOwnedByProject,
            Func<LibraryVariableSet, T> whenOwnedByLibraryVariableSet,
            Func<Deployment, T> whenOwnedByDeployment,
            Func<RunbookRun, T> whenOwnedByRunbookRun,
            Func<Project, T> whenOwnedByProcTemplateProject)
        {
            var ownerApplierForVariableSet = GetOwnerApplierForVariableSet(variableSet, queryExecutor);

            return ownerApplierForVariableSet.UsingOwner(
                whenOwnedByProject,
                whenOwnedByLibraryVariableSet,
                whenOwnedByDeployment,
                whenOwnedByRunbookRun,
                whenOwnedByProcTemplateProject);
        }

        private OwnerApplier GetOwnerApplierForVariableSet(VariableSet variableSet, IOctopusQueryExecutor queryExecutor)
        {
            // On a cache hit nothing is loaded, and the query executor passed in is not used.
            if (ownerAppliers.TryGetValue(variableSet.OwnerId, out var ownerApplier))
            {
                return ownerApplier;
            }

            // The owner is read through AsUserWithAllPermissions rather than the caller's
            // executor. The permission decision is left to the callbacks, which receive the loaded
            // entity.
            var elevatedQueryExecutor = queryExecutor.AsUserWithAllPermissions();
            var newOwnerApplier = CreateOwnerApplier(variableSet.OwnerId, elevatedQueryExecutor, variableSet.OwnerType);
            // Storing happens only after CreateOwnerApplier returns, so a failed load or an
            // unknown owner type adds no cache entry.
            ownerAppliers[variableSet.OwnerId] = newOwnerApplier;
            return newOwnerApplier;
        }

        private static OwnerApplier CreateOwnerApplier(string ownerId, IOctopusQueryExecutor elevatedQueryExecutor, VariableSetOwnerType ownerType)
        {
            // Deployments are loaded by a DeploymentId converted from the string id. Every other
            // kind is loaded by the raw string. An OwnerType outside the five handled values
            // throws ArgumentOutOfRangeException.
            return ownerType switch
            {
                VariableSetOwnerType.Project => OwnerApplier.ForProject(elevatedQueryExecutor.LoadRequired<Project>(ownerId)),
                VariableSetOwnerType.LibraryVariableSet => OwnerApplier.ForLibraryVariableSet(elevatedQueryExecutor.LoadRequired<LibraryVariableSet>(ownerId)),
                VariableSetOwnerType.Deployment => OwnerApplier.ForDeployment(elevatedQueryExecutor.LoadRequired<Deployment, DeploymentId>(ownerId.ToDeploymentId())),
                VariableSetOwnerType.RunbookRun => OwnerApplier.ForRunbookRun(elevatedQueryExecutor.LoadRequired<RunbookRun>(ownerId)),
                VariableSetOwnerType.ProcTemplateProject => OwnerApplier.ForProcTemplateProject(elevatedQueryExecutor.LoadRequired<Project>(ownerId)),
                _ => throw new ArgumentOutOfRangeException(nameof(ownerType), ownerType, null)
            };
        }

        /// <summary>
        /// Holds the loaded owner in one of five fields. Each factory sets exactly one of them, and
        /// the other four stay null.
        /// </summary>
        class OwnerApplier
        {
            readonly Project? project;
            readonly LibraryVariableSet? libraryVariableSet;
            readonly Deployment? deployment;
            readonly RunbookRun? runbookRun;
            readonly Project? procTemplateProject;

            /// <summary>
            /// Project and ProcTemplateProject owners are both Project entities, so one constructor
            /// serves both and ownerType picks the field. Any other type throws here.
            /// </summary>
            private OwnerApplier(VariableSetOwnerType ownerType, Project ownerEntity)
            {
                switch (ownerType)
                {
                    case VariableSetOwnerType.Project:
                        project = ownerEntity;
                        break;
                    case VariableSetOwnerType.ProcTemplateProject:
                        procTemplateProject = ownerEntity;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(ownerType), ownerType, null);
                }
            }

            private OwnerApplier(LibraryVariableSet libraryVariableSet)
            {
                this.libraryVariableSet = libraryVariableSet;
            }

            private OwnerApplier(Deployment deployment)
            {
                this.deployment = deployment;
            }

            private OwnerApplier(RunbookRun runbookRun)
            {
                this.runbookRun = runbookRun;
            }

            public static OwnerApplier ForProject(Project project)
            {
                return new OwnerApplier(VariableSetOwnerType.Project, project);
            }

            public static OwnerApplier ForDeployment(Deployment deployment)
            {
                return new OwnerApplier(deployment);
            }

            public static OwnerApplier ForRunbookRun(RunbookRun runbookRun)
            {
                return new OwnerApplier(runbookRun);
            }

            public static OwnerApplier ForLibraryVariableSet(LibraryVariableSet libraryVariableSet)
            {
                return new OwnerApplier(libraryVariableSet);
            }

            public static OwnerApplier ForProcTemplateProject(Project procTemplateProject)
            {
                return new OwnerApplier(VariableSetOwnerType.ProcTemplateProject, procTemplateProject);
            }

            /// <summary>
            /// The fields are checked in a fixed order and the first non-null one decides the
            /// callback. This gives the same result as a switch on owner type only while exactly
            /// one field is set.
            /// </summary>
            public T UsingOwner<T>(
                Func<Project, T> whenOwnedByProject,
                Func<LibraryVariableSet, T> whenOwnedByLibraryVariableSet,
                Func<Deployment, T> whenOwnedByDeployment,
                Func<RunbookRun, T> whenOwnedByRunbookRun,
                Func<Project, T> whenOwnedByProcTemplateProject)
            {
                if (project != null)
                {
                    return whenOwnedByProject(project);
                }

                if (libraryVariableSet != null)
                {
                    return whenOwnedByLibraryVariableSet(libraryVariableSet);
                }

                if (deployment != null)
                {
                    return whenOwnedByDeployment(deployment);
                }

                if (runbookRun != null)
                {
                    return whenOwnedByRunbookRun(runbookRun);
                }

                // Reached only when the other four fields are null, meaning the factory used was
                // ForProcTemplateProject. The null-forgiving operator relies on that.
                return whenOwnedByProcTemplateProject(procTemplateProject!);
            }
        }
    }
}
