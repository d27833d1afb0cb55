/*
 * Typed ID for recovery agent conversations, built on a case-insensitive string tiny type,
 * together with a string extension that converts to it.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.RecoveryAgent.MessageContracts
{
    public class RecoveryAgentConversationId: CaseInsensitiveStringTinyType, IIdTinyType
    {
        public RecoveryAgentConversationId(string value) : base(value)
        {
        }
    }

    public static class RecoveryAgentConversationIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))]
        public static RecoveryAgentConversationId? ToRecoveryAgentConversationId(this string? value)
        {
            // Null, empty or whitespace-only input such as "  " gives null; any other string is
            // wrapped as given, without trimming.
            return string.IsNullOrWhiteSpace(value) ? null : new RecoveryAgentConversationId(value);
        }
    }
}
