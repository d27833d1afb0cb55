/*
 * Wraps a deployment target identifier in a case-insensitive string tiny type and adds a converter
 * from nullable strings.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.ExecutionsV2.Machines
{
    public class ExecutionDeploymentTargetId : CaseInsensitiveStringTinyType
    {
        public ExecutionDeploymentTargetId(string value) : base(value)
        {
        }

        /// <summary>
        /// The parameterless form uses a freshly generated sequential GUID string, so each default
        /// instance gets a new value.
        /// </summary>
        public ExecutionDeploymentTargetId() : this(Octopus.Data.Model.SequentialGuidValueGenerator.SingleString())
        {
        }
    }

    public static class ExecutionDeploymentTargetIdExtensionMethods
    {
        /// <summary>
        /// Null in gives null out, and the attribute tells the compiler that a non-null argument
        /// yields a non-null result.
        /// </summary>
        [return: NotNullIfNotNull("value")]
        public static ExecutionDeploymentTargetId? ToExecutionDeploymentTargetId(this string? value) => value != null ? new(value) : null;
    }
}
