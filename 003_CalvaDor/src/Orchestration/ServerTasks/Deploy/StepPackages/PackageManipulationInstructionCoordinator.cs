/*
 * Builds the package-handling instructions for one step package version. It asks the schema query
 * for the input paths that hold package references and git source references. It resolves each
 * path against the context's inputs. Each token found goes to every contributor that accepts it,
 * and their instructions are collected in path order, package paths first.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.StepPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class PackageManipulationInstructionCoordinator : IPackageManipulationInstructionCoordinator
    {
        readonly IStepPackageInputSchemaQuery inputSchemaQuery;
        readonly IEnumerable<InstructionContributor> contributors;

        public PackageManipulationInstructionCoordinator(IStepPackageInputSchemaQuery inputSchemaQuery, IEnumerable<InstructionContributor> contributors)
        {
            this.inputSchemaQuery = inputSchemaQuery;
            this.contributors = contributors;
        }

        public IEnumerable<Instruction> Generate(string id, string version, InstructionContributorContext context)
        {
            var instructions = new List<Instruction>();

            var packageReferencePaths = this.inputSchemaQuery.GetPackageReferencePaths(id, version, context.Inputs).ToList();
            packageReferencePaths.AddRange(this.inputSchemaQuery.GetGitSourceReferencePaths(id, version, context.Inputs));

            foreach (var path in packageReferencePaths)
            {
                // Paths that resolve to no token are skipped without error and contribute nothing.
                var packageToken = context.Inputs.GetTokenAt(path);
                if (packageToken is not null) {
                     // The token must carry a referenceId property; that ID is what contributors
                     // use to look up package information.
                     var referenceId = packageToken["referenceId"].ToString();
                     
                     instructions.AddRange(
                         contributors.Where(x => x.CanContribute(packageToken))
                             .Select(x => x.Contribute(packageToken, referenceId, context)));
                }
            }

            return instructions;
        }
    }
}
