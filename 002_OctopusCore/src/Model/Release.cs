/*
 * Holds a release, a versioned snapshot of a project's steps and variables, stamped with its
 * assembly time in UTC. ContainsStep checks whether a step id is among the snapshot's steps, and
 * ContributeVariables exposes the version number and release notes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Octopus.Shared.Contracts;

namespace Octopus.Core.Model
{
    public class Release : IContributeVariables
    {
        public Release(String version, string assembledBy, string projectId)
        {
            Version = version;
            AssembledBy = assembledBy;
            ProjectId = projectId;
            Assembled = DateTimeOffset.UtcNow;

            Steps = new List<Step>();
            Variables = new VariableCollection();
        }

        public string Id { get; protected set; }
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public string AssembledBy { get; private set; }
        public DateTimeOffset Assembled { get; set; }
        public bool HasBeenDeployed { get; set; }
        public bool SupportsVariableUpdates { get; set; }
        public string ProjectId { get; set; }

        public IList<Step> Steps { get; private set; }
        public VariableCollection Variables { get; private set; }

        public bool ContainsStep(string stepId)
        {
            // Compares ids with ordinal string equality; it returns false for an empty step list,
            // and for a null stepId unless some step also has a null Id.
            return Steps.Any(s => s.Id == stepId);
        }

        public void ContributeVariables(Octopus.Shared.Contracts.VariableDictionary variables)
        {
            // The version is published under both the legacy release-number key and the current
            // one; the notes may be null.
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Release.LegacyReleaseNumber, Version);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Release.Number, Version);

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Release.Notes, ReleaseNotes);
        }
    }
}
