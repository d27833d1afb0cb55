/*
 * Handles an inputs migration command by wrapping the incoming inputs as a JSON object, passing
 * them with the package id, version and target major version to the migrator, and packing the
 * migrated inputs and reported version into the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.StepPackages.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages
{
    public class MigrateStepPackageInputsCommandHandler : IHandleCommand<MigrateStepPackageInputsCommand, MigrateStepPackageInputsResponse>
    {
        private readonly IStepPackageInputsMigrator migrator;

        public MigrateStepPackageInputsCommandHandler(IStepPackageInputsMigrator migrator)
        {
            this.migrator = migrator;
        }

        public async Task<MigrateStepPackageInputsResponse> Handle(MigrateStepPackageInputsCommand command, CancellationToken cancellationToken)
        {
            // JObject.FromObject serializes the resource's value into a JSON object, which the
            // migrator receives as StepPackageInputs.
            var inputs = new StepPackageInputs(JObject.FromObject(command.Inputs.Value));
            var migrationResult = await migrator.Migrate(command.StepPackageId, command.StepPackageVersion, command.TargetMajorVersion, inputs, cancellationToken);

            // The package id is echoed from the command, but the version comes from the migration
            // result and may differ from the requested one; the cast expects the migrated value to
            // be a JObject and throws for any other type.
            return new MigrateStepPackageInputsResponse
            {
                StepPackageId = command.StepPackageId,
                StepPackageVersion = migrationResult.Version,
                Inputs = new StepPackageInputsResource((JObject)migrationResult.Inputs.Value)
            };
        }
    }
}
