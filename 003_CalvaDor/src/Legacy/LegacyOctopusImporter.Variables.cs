/*
 * Converts a legacy project's dynamic variable list into a VariableSet. Each variable with a
 * non-blank name gets its value, a scope built from its environment, step, role and machine
 * fields, and its name and value rewritten through ReplaceRedGateExpressionsWithOctopus; sensitive
 * values are encrypted. After the loop, one extra unscoped declaration is appended if the
 * package-directory variable exists.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Feeds;
using Octopus.Platform.Documents.Model.Machines;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Util;
using Octopus.Platform.Variables;
using Octopus.Shared.Extensions;
using Octopus.Shared.Util;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        VariableSet ConvertVariables(dynamic sourceProject)
        {
            var set = new VariableSet();

            foreach (dynamic source in sourceProject.Variables)
            {
                string name = source.Name;
                // Blank or whitespace names are dropped.
                if (string.IsNullOrWhiteSpace(name)) continue;

                string value;
                bool sensitive;
                dynamic rawValue = StringValue(source.StringValue, out sensitive);
                // The sensitive flag comes only from the StringValue field; when that text is
                // blank, Value is used but the flag stays as set.
                value = string.IsNullOrWhiteSpace(rawValue) ? StringValue(source.Value) : rawValue;

                string environmentId = StringValue(source.EnvironmentId);
                string stepId = StringValue(source.StepId);
                string role = StringValue(source.Role);
                string machine = StringValue(source.MachineId);

                var spec = new ScopeSpecification();
                AddToSpec(spec, ScopeField.Environment, environmentId, v => Map(v));
                // A step id of 12 becomes the scope value "action-12".
                AddToSpec(spec, ScopeField.Action, stepId, v => "action-" + v);
                AddToSpec(spec, ScopeField.Role, role, v => role);
                AddToSpec(spec, ScopeField.Machine, machine, v => Map(v));

                VariableDeclaration var;
                // The encrypted form is made after expression rewriting, so the stored ciphertext
                // holds the rewritten text.
                if (sensitive)
                    var = new VariableDeclaration(ReplaceRedGateExpressionsWithOctopus(name), encryption.StringToCiphertext(ReplaceRedGateExpressionsWithOctopus(value)), spec);
                else
                    var = new VariableDeclaration(ReplaceRedGateExpressionsWithOctopus(name), ReplaceRedGateExpressionsWithOctopus(value), spec);

                var.Id = source.Id;
                set.Variables.Add(var);
            }

            // The match ignores case, so "octopuspackagedirectorypath" also adds the declaration.
            if (set.Variables.Any(v => v.Name.Equals("OctopusPackageDirectoryPath", StringComparison.OrdinalIgnoreCase)))
            {
                // The null scope leaves this declaration unscoped.
                var packageDirVar = new VariableDeclaration(SpecialVariables.Action.Package.CustomInstallationDirectory, Tok("OctopusPackageDirectoryPath"), null);
                set.Variables.Add(packageDirVar);
            }

            return set;
        }
    }
}
