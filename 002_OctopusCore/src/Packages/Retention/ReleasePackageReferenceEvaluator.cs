using System;
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Retention
{
    public static class ReleasePackageReferenceEvaluator
    {
        /// <summary>
        /// Evaluates a package id held in a step's properties; on any exception it records the
        /// step, release version, project and message, then falls back to the raw unevaluated id so
        /// retention can continue.
        /// </summary>
        static string SafeEvaluatePackageId(
            DeploymentAction action,
            PackageReference packageReference,
            Release release,
            List<FailedEvaluation> failedPackageReferences)
        {
            try
            {
                return action.Properties.Evaluate(packageReference.PackageId);
            }
            catch(Exception ex)
            {
                failedPackageReferences.Add(new FailedEvaluation(action.Name, release.Version, release.ProjectId, ex.Message));
                return packageReference.PackageId;
            }
        }
    }
}
