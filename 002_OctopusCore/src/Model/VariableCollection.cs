/*
 * Works out which value each variable name takes for a given environment, step, machine and set of
 * roles. Filter keeps variables whose scopes are unset or match, groups them by name ignoring
 * case, and keeps the most specific one per name by weight.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Model
{
    public class VariableCollection : Collection<Variable>
    {
        public IDictionary<string, string> Filter(string environmentId = null, string stepId = null, string machineId = null, string[] roles = null)
        {
            // A null role list becomes empty, so role-scoped variables are then left out.
            roles = roles ?? new string[0];
            // Environment, step and machine must match exactly, roles case-insensitively. The
            // weights rank step over machine, machine over role and role over environment: a
            // role-scoped value (1000) beats an environment-scoped one (3), and one scoped to both
            // scores 1003. Equal weights keep collection order, because LINQ ordering is stable.
            var entries = this.Where(variable => variable.EnvironmentId == null || variable.EnvironmentId == environmentId)
                              .Where(variable => variable.Role == null || roles.Contains(variable.Role, System.StringComparer.OrdinalIgnoreCase))
                              .Where(variable => variable.StepId == null || variable.StepId == stepId)
                              .Where(variable => variable.MachineId == null || variable.MachineId == machineId)
                              .GroupBy(variable => variable.Name.ToLowerInvariant())
                              .Select(variableByName => new {name = variableByName.Key, entries = 
                                  (from entry in variableByName
                                   let stepWeighting = entry.StepId == null ? 0 : 1000000
                                   let machineWeighting = entry.MachineId == null ? 0 : 10000
                                   let roleWeigting = entry.Role == null ? 0 : 1000 
                                   let environmentWeighting = entry.EnvironmentId == null ? 0 : 3
                                   let weighting = stepWeighting + machineWeighting + roleWeigting + environmentWeighting 
                                   orderby weighting descending 
                                   select new
                                          {
                                              entry,
                                              weighting
                                          }).ToList() })
                                  .Select(b => new {b.name, bestEntry = b.entries.FirstOrDefault(), b.entries});

            // Each group gives one best entry, keyed by that entry's own name casing.
            return entries.Select(v => new { v.name, v.bestEntry.entry }).ToDictionary(v => v.entry.Name, v => v.entry.Value);
        }
    }
}
