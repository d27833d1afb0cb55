/*
 * Case-insensitive string id type for server task process executions, with a string conversion
 * that turns null, empty or whitespace into null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts
{
    public class ServerTaskProcessExecutionId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        public ServerTaskProcessExecutionId(string value) : base(value)
        {
        }
    }

    public static class ServerTaskProcessExecutionIdExtensionMethods
    {
        /// <summary>
        /// Blank input gives null; for example "  " returns null, while any other string, such as
        /// "abc", is wrapped unchanged.
        /// </summary>
        [return: NotNullIfNotNull(nameof(value))]
        public static ServerTaskProcessExecutionId? ToServerTaskProcessExecutionId(this string? value)
            => string.IsNullOrWhiteSpace(value) ? null : new(value);
    }
}
