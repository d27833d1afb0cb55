/*
 * Assembles a Release from a project's current steps and variables, plus the package version
 * picked for each package step. Build copies every step and fills in package-step versions from
 * the supplied list. It then copies the variables and re-points their step scope through a map
 * from old to new step ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;

namespace Octopus.Core.Model
{
    public class ReleaseBuilder
    {
        private readonly Project project;
        private readonly string version;
        readonly PackageStepVersion[] versions;

        public ReleaseBuilder(Project project, string version, PackageStepVersion[] versions)
        {
            this.project = project;
            this.version = version;
            this.versions = versions;
        }

        public string ReleaseNotes { get; set; }

        public Release Build()
        {
            var result = new Release(version, null, project.Id);
            result.HasBeenDeployed = false;
            result.ReleaseNotes = ReleaseNotes;
            result.SupportsVariableUpdates = true;

            var replacements = new Dictionary<string, string>();
            foreach (var step in project.Steps)
            {
                var newStep = step.Duplicate();
                var packageStep = newStep as IPackageStep;
                if (packageStep != null)
                {

                    // If several entries share a StepId, the first one wins; a package step with
                    // no entry stops the whole build with an ArgumentException that names the
                    // step.
                    var selectedVersion = versions.FirstOrDefault(v => v.StepId == step.Id);
                    if (selectedVersion == null)
                        throw new ArgumentException("Please select a package version for: " + step.Name);
                    packageStep.NuGetPackageVersion = selectedVersion.NuGetPackageVersion;
                }

                replacements[step.Id] = newStep.Id;
                result.Steps.Add(newStep);
            }

            foreach (var variable in project.Variables)
            {
                var newVariable = variable.Duplicate();
                result.Variables.Add(newVariable);

                if (variable.StepId != null)
                    newVariable.StepId = replacements.ContainsKey(variable.StepId) ? replacements[variable.StepId] : null; 
            }

            return result;
        }
    }
}
