/*
 * Compares the database's current schema with the expected one and fails with one message per
 * difference in either direction.
 */
using System.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public class SchemaHasNotChangedCheck : ISystemIntegrityCheck
    {
        private readonly ISchema schema;
        public string Description => "Schema";

        public SchemaHasNotChangedCheck(ISchema schema)
        {
            this.schema = schema;
        }

        public IResult Execute()
        {
            var currentSchema = schema.GetCurrentSchema();
            var expectedSchema = schema.GetExpectedSchema();

            // Except works as a set difference both ways: current {A, B} and expected {B, C} give
            // "Unexpected item: A" and "Missing item: C", and a repeated item is reported once.
            var unexpectedItems = currentSchema.Except(expectedSchema).Select(s => "Unexpected item: " + s);
            var missingItems = expectedSchema.Except(currentSchema).Select(s => "Missing item: " + s);

            var errors = unexpectedItems.Concat(missingItems).ToArray();
            return errors.Any() ? Result.Failed(errors) : Result.Success();
        }
    }
}
