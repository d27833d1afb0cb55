/*
 * Rejects runbook slugs longer than 50 characters with an OclException naming the slug; a slug of
 * exactly 50 characters passes.
 */
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms
{
    public static class RunbookSlugValidator
    {
        public const int MaximumLength = 50;

        public static void EnsureSlugDoesNotExceedMaximumLength(string value)
        {
            if (value.Length > MaximumLength)
            {
                throw new OclException($"The slug '{value}' exceeds the maximum length of {MaximumLength} characters.");
            }
        }
    }
}
