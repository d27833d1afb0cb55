using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Extensions
{
    public static class ImmutableStackExtensionMethods
    {
        /// <summary>
        /// Gives the top of the stack without removing it; false (and default) when the stack is
        /// empty or was never set.
        /// </summary>
        public static bool TryPeek<T>(this ImmutableStack<T>? stack, [MaybeNullWhen(false)] out T value)
        {
            if (stack is null || stack.IsEmpty)
            {
                value = default;
                return false;
            }

            value = stack.Peek();
            return true;
        }
    }
}
