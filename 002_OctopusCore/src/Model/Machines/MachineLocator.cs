/*
 * Turns a list of machine ids or names into deployment target ids, or a failure message. Each
 * entry is first loaded as an id, and any entry that fails is then looked up by name through the
 * injected query. The result is checked for repeated inputs, two inputs resolving to one machine,
 * and entries that matched nothing. For example, ["Machines-1", "web"] succeeds with two ids if
 * "web" is another machine's name, but fails if "web" names Machines-1.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Machines
{
    public class LocateMachinesQuery : ILocateMachinesQuery
    {
        public IEnumerable<DeploymentTarget> Execute(IOctopusQueryExecutor queryExecutor, Arguments arguments)
        {
            // Matches names exactly against the full set of unresolved entries and returns every
            // deployment target with such a name, so one name can return several targets.
            return queryExecutor.Query<DeploymentTarget>().Where(x => arguments.IncludedMachineNames.Contains(x.Name)).ToList();
        }

        public class Arguments
        {
            public Arguments(IEnumerable<string> includedMachineNames)
            {
                IncludedMachineNames = includedMachineNames;
            }

            public IEnumerable<string> IncludedMachineNames { get; }
        }
    }

    public class MachineLocator : IMachineLocator
    {
        readonly ILocateMachinesQuery locateMachinesQuery;
        public MachineLocator(ILocateMachinesQuery locateMachinesQuery)
        {
            this.locateMachinesQuery = locateMachinesQuery;
        }

        public Result ResolveMachinesByNamesOrIds(string[] namesOrIds, IOctopusQueryExecutor queryExecutor)
        {
            // Repeated inputs are rejected before any loading, so ["a", "b", "a"] fails naming
            // "a".
            if (HasDuplicates(namesOrIds, out var namesOrDups))
            {
                return Result.Fail("Duplicate machine name or ids provided: " + namesOrDups.Distinct().ReadableJoin());
            }

            List<DeploymentTarget> foundMachines = new();
            List<string> notFoundMachines = new();

            foreach (var machineNameOrId in namesOrIds)
            {
                try
                {
                    // This will only find machines by Id
                    var machine = queryExecutor.LoadRequired<DeploymentTarget>(machineNameOrId);
                    foundMachines.Add(machine);
                }
                catch (EntityNotFoundException)
                {
                    // An entry that is not a valid id is kept for the name lookup instead of
                    // failing the whole call.
                    notFoundMachines.Add(machineNameOrId);
                }
            }

            if (notFoundMachines.Any())
            {
                // One query resolves all leftover entries by name together, not one query per
                // entry.
                var foundMachinesByName = locateMachinesQuery.Execute(queryExecutor, new LocateMachinesQuery.Arguments(notFoundMachines));
                foundMachines.AddRange(foundMachinesByName);
            }

            var foundMachineIds = foundMachines.Select(x => x.Id).ToArray();

            // Catches an id and a name, or two names, that resolve to the same machine; without it
            // the same machine would appear twice.
            if (HasDuplicates(foundMachineIds, out var ids))
            {
                return Result.Fail("Duplicate machine names or ids provided: " + ids.ReadableJoin());
            }

            // An empty input skips this check and the length check below, so it succeeds with an
            // empty collection.
            if (namesOrIds.Any() && foundMachineIds.None())
            {
                return Result.Fail("Could not find any of the specified machines: " + namesOrIds.ReadableJoin());
            }

            // Catches partial matches and also a name that matched several machines, since either
            // leaves the counts unequal.
            if (namesOrIds.Length != foundMachineIds.Length)
            {
                return Result.Fail("Could not find one or more of the specified machines.");
            }

            return Result.Success(foundMachineIds);
        }

        internal static bool HasDuplicates(string[] elements, out string[] duplicates)
        {
            // Groups by ordinary string equality, so the comparison is case-sensitive and each
            // repeated value is reported once.
            duplicates = elements.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key).ToArray();
            return duplicates.Any();
        }

        public class Result
        {
            Result()
            {
                Machines = new ReferenceCollection();
                Message = "";
            }

            public string Message { get; private init; }
            public ReferenceCollection Machines { get; private init; }
            public bool Succeeded { get; private init; }
            public static Result Success(string[] machineIds) => new() { Succeeded = true, Machines = machineIds.ToReferenceCollection() };
            /// <summary>
            /// A failed result keeps the empty collection from the private constructor and
            /// Succeeded stays false.
            /// </summary>
            public static Result Fail(string message) => new() { Message = message };
        }
    }
}
