/*
 * Compares the schema read from the database with the expected schema as a set difference in both
 * directions. Items found only in the database are reported as "Unexpected item", and expected
 * items absent from it as "Missing item". Any difference fails the check, and none gives success.
 */
using System.Linq;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class SchemaHasNotChangedCheck : ISystemIntegrityCheck
{
    private readonly ISchema schema;

    public SchemaHasNotChangedCheck(ISchema schema)
    {
        this.schema = schema;
    }

    public string Description => "Schema";

    public IResult Execute(OctopusDbContext dbContext)
    {
        var currentSchema = schema.GetCurrentSchema(dbContext);
        var expectedSchema = schema.GetExpectedSchema();

        var unexpectedItems = currentSchema.Except(expectedSchema)
            .Select(s => "Unexpected item: " + s);

        var missingItems = expectedSchema.Except(currentSchema)
            .Select(s => "Missing item: " + s);

        var errors = unexpectedItems.Concat(missingItems)
            .ToArray();

        return errors.Any() ? Result.Failed(errors) : Result.Success();
    }
}
