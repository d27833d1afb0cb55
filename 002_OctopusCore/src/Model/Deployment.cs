/*
 * Records one deployment of a release into an environment and feeds it into the variable system.
 * The constructors stamp the creation time and start empty skip-step and bookmark lists, so
 * neither is null after construction. ContributeVariables copies identity and option flags into a
 * VariableDictionary, and GetCurrentStepWhenResuming reads the bookmarks to find where a paused
 * deployment continues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared.Contracts;
using Octopus.Shared.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public class Deployment : IContributeVariables
    {
        public Deployment(string releaseId, string projectId, string environmentId)
            : this(releaseId, projectId, environmentId, name: string.Empty)
        {           
        }

        /// <summary>
        /// The JSON deserializer also uses this constructor; a null name is stored as an empty
        /// string, and Created is set to the current UTC time.
        /// </summary>
        [JsonConstructor]
        public Deployment(string releaseId, string projectId, string environmentId, string name)
        {
            Name = name ?? string.Empty;
            ReleaseId = releaseId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            Created = DateTimeOffset.UtcNow;

            SkipSteps = new List<string>();
            Bookmarks = new List<ManualStepBookmark>();
        }

        public string Id { get; protected set; }

        public string Name { get; protected set; }

        public DateTimeOffset Created { get; set; }

        public bool ForcePackageDownload { get; set; }

        public bool ForceRedeployment { get; set; }

        public string Comments { get; set; }

        public List<string> SkipSteps { get; set; }

        public string EnvironmentId { get; set; }

        public string TaskId { get; set; }

        public string ReleaseId { get; set; }

        public string ProjectId { get; set; }

        public IList<ManualStepBookmark> Bookmarks { get; private set; }

        /// <summary>
        /// Searches from the end of the list and returns the StepId of the latest bookmark whose
        /// Result is not Pending; with no bookmarks, or only pending ones, it returns null.
        /// </summary>
        public string GetCurrentStepWhenResuming()
        {
            var bookmark = Bookmarks.LastOrDefault(b => b.Result != ManualStepBookmarkResult.Pending);
            return bookmark == null ? null : bookmark.StepId;
        }

        public void ContributeVariables(Octopus.Shared.Contracts.VariableDictionary variables)
        {
            // Id is written under both the current key and the legacy deployment-id key; the flags
            // below are written as "True" or "False" through bool.ToString.
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Deployment.Id, Id);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Deployment.Name, Name);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Deployment.LegacyDeploymentId, Id);

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Deployment.Comments, Comments);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Deployment.ForcePackageRedeployment, ForceRedeployment.ToString());
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Deployment.ForcePackageDownload, ForcePackageDownload.ToString());
        }
    }
}
