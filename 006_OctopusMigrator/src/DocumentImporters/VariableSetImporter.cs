/*
 * Imports variable sets keyed by their source id, resolving each set's owner from the document or
 * from its id and remapping it. Variable names are trimmed, account and certificate values are
 * remapped, and machine, tenant and tenant-tag scopes are remapped. On a merge, variables found
 * only in the existing set are appended. ConvertVariables is static and protected internal, so the
 * same variable rewriting can run with just an identity map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Variables;
using Octopus.Shared;

namespace Octopus.Migrator.DocumentImporters
{
    public class VariableSetImporter : ConventionBasedImporter<VariableSet, VariableSetValidator>
    {
        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            // IndexOf returns -1 when the text is absent, so only source ids containing
            // "deployment" (any case) can be left out of the import.
            if (source.SourceId.IndexOf("deployment", StringComparison.InvariantCultureIgnoreCase) > 0)
                return false;

            return true;
        }
        
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            // The owner comes from the document's OwnerId field when present; otherwise it is
            // derived from the source id.
            var ownerId = source.Json.Value<string>("OwnerId") ?? IdManipulation.OwnerFromVariableSetId(source.SourceId);
            var key = "$" + source.SourceId;

            return new KeyAndOwner()
            {
                Key = key,
                OwnerId = ownerId
            };
        }
        
        public override string GetKeyForDestination(IRelationalTransaction transaction, VariableSet destination)
        {
            return destination.Id.ToString();
        }
        
        protected override VariableSet Convert(ImportedDocument source, ImportContext context, string id, VariableSet existing)
        {
            VariableSet destination = base.Convert(source, context, id, existing);
            
            if (destination.OwnerId == null)
                throw new ControlledFailureException("Missing SOURCE owner for " + source.SourceId);
                        
            // The owner is checked before remapping for a missing source value and again
            // afterwards for a remap that found no destination.
            destination.ChangeOwnerId(context.IdentityMap.Remap(destination.OwnerId));
            if (destination.OwnerId == null)
                throw new ControlledFailureException("Missing DESTINATION owner for " + source.SourceId);

            ConvertVariables(context.IdentityMap, existing, destination);
            
            return destination;
        }

        protected internal static void ConvertVariables(IIdentityMap map, VariableSet existing, VariableSet destination)
        {
            // A mutable copy is edited by index while the loop walks a separate array, so
            // replacing entries never disturbs the enumeration.
            var variables = destination.Variables.ToList();
            foreach (var originalVariable in destination.Variables.ToArray())
            {
                // Every variable is rebuilt with its name trimmed, e.g. " Port " becomes "Port".
                var builder = originalVariable.Builder().SetName(originalVariable.Name.Trim());

                // Remap AccountOrCertificate variable properties
                if (originalVariable.Type == VariableType.Certificate || originalVariable.Type.Value.EndsWith("Account"))
                    builder.SetValue(map.Remap(originalVariable.Value));

                RemapVariables(builder, map);
                // The rebuilt variable replaces the original at the same position, so order is
                // preserved.
                variables[variables.IndexOf(originalVariable)] = builder.Build();
            }
            destination.ReplaceAllVariables(new ReadOnlyVariableCollection(variables));

            // Existing variables whose Id matches no rebuilt variable are appended, so a merge
            // keeps destination-only variables while imported ones win on matching ids.
            if (existing != null)
                destination.AddVariables(existing.Variables.Where(v => destination.Variables.All(w => w.Id != v.Id)));
        }

        static void RemapVariables(VariableDeclarationBuilder builder, IIdentityMap map)
        {
            // A variable with no scope needs no scope remapping.
            if (builder.Scope == null)
                return;
            
            // Tenant Tag Variables can be used in multiple tenants. This means there 
            // is a many to many mapping. We need to split these out into separate 
            // references making them a one to many. We can do this by remapping the 
            // optional collection. This is what the RemapOptional<TStorageId> method does.
            
            foreach (var variableScope in builder.Scope.ToArray())
            {
                // Only machine, tenant and tenant tag scopes hold ids that are remapped; other
                // scope fields keep their values.
                switch (variableScope.Key)
                {
                    case ScopeField.Machine:
                    case ScopeField.Tenant:
                    case ScopeField.TenantTag:
                        // The return value of RemapOptional is not used; the refs collection
                        // itself is stored back as the scope's new value.
                        var refs = variableScope.Value.ToReferenceCollection();
                        map.RemapOptional(refs);
                        builder.Scope[variableScope.Key] = new ScopeValue(refs);
                        break;
                }
            }
        }
    }
}
