/*
 * Holds the result of a retention evaluation: the package references kept, typed as
 * RetainPackageReference or a subtype, plus one FailedEvaluation per failure naming the action,
 * release version and project along with the exception message.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Packages.Retention
{
    public class EvaluationResult<T> where T : RetainPackageReference
    {
        /// <summary>
        /// Using default! means these stay null unless an object initializer sets them, and init
        /// allows setting them only during construction.
        /// </summary>
        public IReadOnlyCollection<T> PackageReferences { get; init; } = default!;
        public IReadOnlyCollection<FailedEvaluation> FailedEvaluations { get; init; } = default!;
    }
    
    public class FailedEvaluation
    {
        public FailedEvaluation(string actionName, string releaseVersion, ProjectId projectId, string exceptionMessage)
        {
            ActionName = actionName;
            ReleaseVersion = releaseVersion;
            ProjectId = projectId;
            ExceptionMessage = exceptionMessage;
        }
        
        public string ActionName { get; init; } = default!;
        public string ReleaseVersion { get; init; } = default!;
        public ProjectId ProjectId { get; init; } = default!;
        public string ExceptionMessage { get; init; } = default!;
    }
}
