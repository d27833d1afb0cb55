/*
 * Applies an edited variable set, submitted as a resource, to a stored VariableSet in place.
 * Update first rejects frozen sets, stale versions (except Git-backed project variables) and edits
 * whose submitted scope values drop environments that stored variables still use. It then bumps
 * the version, looks up the owning project or library variable set, and for library sets enforces
 * scope and script-module rules. Each submitted variable is converted to a declaration, validated
 * and permission-checked, and unchanged ones are skipped. Finally, permitted deletions are
 * removed, changed variables replace their stored copies, and the result is written back through
 * ReplaceAllVariables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using Octopus.Variables;
using Octopus.Variables.Special;
using VariableType = Octopus.Variables.VariableType;

namespace Octopus.Core.Features.Variables
{
    /// <summary>
    /// All checks throw DomainException or DomainValidationException. The only mutations are the
    /// version bump and the final ReplaceAllVariables call on the passed-in set.
    /// </summary>
    public class VariableUpdater : IVariableUpdater
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        /// <summary>
        /// Resolved on first use of Value, which happens only when a RestrictableVariable is built
        /// for a permission check.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        private readonly IVariableScopesProvider variableScopesProvider;
        private readonly IVariableTypeRegistry variableTypeRegistry;
        private readonly IDocumentIdProvider documentIdProvider;

        public VariableUpdater(
            IOctopusQueryExecutor queryExecutor,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            Lazy<ISpecificSpacePartition> spacePartition,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IVariableScopesProvider variableScopesProvider,
            IVariableTypeRegistry variableTypeRegistry,
            IDocumentIdProvider documentIdProvider)
        {
            this.queryExecutor = queryExecutor;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.spacePartition = spacePartition;
            this.projectDocumentStore = projectDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.variableScopesProvider = variableScopesProvider;
            this.variableTypeRegistry = variableTypeRegistry;
            this.documentIdProvider = documentIdProvider;
        }

        /// <summary>
        /// Nothing is stored here; the changes stay on currentVariableSet. The method can throw
        /// partway through, after IncrementVersion has already run.
        /// </summary>
        public async Task Update(VariableSet currentVariableSet, VariableSetResource updatedVariableSet, CancellationToken cancellationToken)
        {
            if (currentVariableSet.IsFrozen)
            {
                throw new DomainException("You cannot modify this variable set because the set is frozen. You'll need to create a new variable set instead.");
            }

            // The version check is skipped only when the set is ProjectVariables and its Id is an
            // IProjectGitId. For example, a stored version of 5 against a submitted version of 4
            // on any other set throws.
            if (currentVariableSet.Version != updatedVariableSet.Version && (!(currentVariableSet is ProjectVariables) || currentVariableSet.Id is not IProjectGitId))
                throw new DomainException(
                    "Changes to these variables could not be saved, because another user has made changes to the variables between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");

            // This runs before the version bump and owner lookup, so a scope mismatch leaves the
            // set untouched.
            if (await HasScopedEnvironmentPermissionChanges(currentVariableSet, updatedVariableSet.ScopeValues, cancellationToken))
                throw new DomainException(
                    "Unable to save variable changes. Some environment scopes previously used are no longer available. This could be due to permission changes or environment removals. Please refresh and review your available scopes before making changes.");

            currentVariableSet.IncrementVersion();

            // The project store is tried first and the library variable set store second, both as
            // system runner. If neither has the owner id, owner is null: the library checks are
            // skipped and no action-name mapping happens.
            var owner = (IHaveVariables?)await projectDocumentStore.AsSystemRunner().GetOrNullAsync(currentVariableSet.OwnerId, cancellationToken)
                        ?? await libraryVariableSetDocumentStore.AsSystemRunner().GetOrNullAsync(currentVariableSet.OwnerId, cancellationToken);

            // Scope and script-module rules are checked against the raw resource, before any
            // name-to-id mapping.
            if (owner is LibraryVariableSet libraryVariableSet)
            {
                OnlyAllowedScopesUsed(updatedVariableSet);
                OnlyAllowedScriptModuleVariablesUsed(updatedVariableSet, libraryVariableSet);
            }

            var accessChecker = queryExecutor.GetAccessChecker<RestrictableVariable>();

            // ToDictionary throws if the stored set already holds two variables with the same id.
            var currentVariablesById = currentVariableSet.Variables.ToDictionary(v => v.Id);

            var newOrModifiedVariables = new List<VariableDeclaration>();
            foreach (var newResourceVariable in updatedVariableSet.Variables)
            {
                // The stored variables are passed in so a blank sensitive value can fall back to
                // the stored secret.
                var newVariable = ConvertToVariableDeclaration(owner, newResourceVariable, currentVariablesById);
                ValidateVariable(newVariable);

                // A stored variable that is equivalent to its submission is skipped with no
                // permission check. A changed one is checked against both its old and new form, so
                // the caller must be allowed to update the variable as it was and as it will be.
                // An id that is not stored counts as a create.
                if (currentVariablesById.TryGetValue(newVariable.Id, out var oldVariable))
                {
                    if (oldVariable.IsEquivalent(newVariable))
                        continue;

                    accessChecker.AssertCanUpdate(new RestrictableVariable(oldVariable, currentVariableSet.OwnerId, spacePartition.Value));
                    accessChecker.AssertCanUpdate(new RestrictableVariable(newVariable, currentVariableSet.OwnerId, spacePartition.Value));
                }
                else
                    accessChecker.AssertCanCreate(new RestrictableVariable(newVariable, currentVariableSet.OwnerId, spacePartition.Value));

                newOrModifiedVariables.Add(newVariable);
            }

            // These ids are final, including GUIDs generated for entries that were submitted
            // without an id.
            var newOrModifiedVariableIds = newOrModifiedVariables.Select(v => v.Id).ToHashSet();
            // These are raw submitted ids. A blank id matches no stored variable, so it never
            // protects a stored variable from deletion.
            var suppliedVariables = updatedVariableSet.Variables.Select(v => v.Id).ToHashSet();

            // This relies on the fact that we've already called AssertCanUpdate(new RestrictableVariable(oldVariable,...))
            // above for any modified variable. Because DELETE and UPDATE have the same permissions, we don't repeat the call
            // so the filter for "CanDelete" returns true for any variable that is currently in the set, but not supplied (and
            // therefore is scheduled for deletion), which is exactly what we are after.
            var variablesWhichShouldBeDeleted = currentVariableSet.Variables
                .Where(v => !suppliedVariables.Contains(v.Id))
                .Where(v => accessChecker.CanDelete(new RestrictableVariable(v, currentVariableSet.OwnerId, spacePartition.Value)).IsAllowed)
                .Select(v => v.Id)
                .ToHashSet();

            // Only new or changed declarations are grouped here. For example, two submitted
            // entries both carrying id "a" that each differ from the stored "a" produce the
            // message "...more than once: a".
            var duplicateIds =
                newOrModifiedVariables.GroupBy(g => g.Id)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();
            if (duplicateIds.Count > 0)
                throw new DomainException("Variable ids must be unique. The following ids were used more than once: " + string.Join(", ", duplicateIds));

            // Unchanged variables keep their stored order, and new or changed ones are appended at
            // the end. For example, stored [a, b, c] with b changed and c deleted becomes [a, b'].
            var rest = currentVariableSet.Variables.ToVariableCollection();
            rest.RemoveWhere(v => variablesWhichShouldBeDeleted.Contains(v.Id));
            rest.RemoveWhere(v => newOrModifiedVariableIds.Contains(v.Id));
            rest.AddRange(newOrModifiedVariables);

            currentVariableSet.ReplaceAllVariables(rest);
        }

        /// <summary>
        /// A blank or whitespace id gets a new GUID, and the name is trimmed. The value starts null
        /// and is set below through the builder. The type comes from the variable type registry,
        /// and scopes go through MapScopes.
        /// </summary>
        VariableDeclaration ConvertToVariableDeclaration(IHaveVariables? owner, VariableResource newResourceVariable, IReadOnlyDictionary<string, VariableDeclaration> oldVariablesById)
        {
            var builder = new VariableDeclaration(
                    string.IsNullOrWhiteSpace(newResourceVariable.Id) ? Guid.NewGuid().ToString() : newResourceVariable.Id,
                    newResourceVariable.Name?.Trim(),
                    null,
                    variableTypeRegistry.Resolve(newResourceVariable.Type.Value),
                    MapScopes(owner, newResourceVariable.Scope),
                    newResourceVariable.Prompt,
                    newResourceVariable.Description)
                .Builder();

            // Either the IsSensitive flag or a Sensitive type makes the result Sensitive. An empty
            // value with a known id keeps the stored secret, so clients may omit secrets they did
            // not change. An empty value on a new id stays empty.
            if (newResourceVariable.IsSensitive || newResourceVariable.Type == VariableType.Sensitive)
            {
                if (string.IsNullOrEmpty(newResourceVariable.Value) && newResourceVariable.Id != null && oldVariablesById.TryGetValue(newResourceVariable.Id, out var oldVariable))
                {
                    builder.Value = oldVariable.Value;
                    builder.Type = VariableType.Sensitive;
                }
                else
                {
                    builder.Value = newResourceVariable.Value;
                    builder.Type = VariableType.Sensitive;
                }
            }
            else
            {
                builder.Value = newResourceVariable.Value;
            }

            return builder.Build();
        }

        /// <summary>
        /// Tenant tag names are mapped first, then document names, both on the same builder.
        /// </summary>
        ScopeSpecification MapScopes(IHaveVariables? owner, ScopeSpecification resource)
        {
            var builder = resource.Builder();

            builder = MapCanonicalTagNamesToTagId(builder);
            builder = MapDocumentNamesToIds(owner, builder);

            return builder.Build();
        }

        ScopeSpecificationBuilder MapCanonicalTagNamesToTagId(ScopeSpecificationBuilder builder)
        {
            // Sets without a tenant tag scope pass through unchanged.
            if (!builder.ContainsKey(ScopeField.TenantTag)) return builder;

            // Each canonical tag name is turned into a tag id by the mapper, one value at a time.
            var mappedValue = new ScopeValue(builder[ScopeField.TenantTag].Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
            builder[ScopeField.TenantTag] = mappedValue;
            return builder;
        }

        /// <summary>
        /// This mapping applies only when the owner is a Project with Git persistence. In that case
        /// each Action scope value is replaced by the id from documentIdProvider. Every other scope
        /// field, and every other owner, is left as submitted.
        /// </summary>
        ScopeSpecificationBuilder MapDocumentNamesToIds(IHaveVariables? owner, ScopeSpecificationBuilder builder)
        {
            var scopesToMapDocumentNamesToIds = new[]
            {
                ScopeField.Action
            };

            if (owner is Project { PersistenceSettings: GitPersistenceSettings })
            {
                foreach (var scope in builder)
                {
                    if (scopesToMapDocumentNamesToIds.Contains(scope.Key))
                    {
                        var mappedValue = new ScopeValue(builder[scope.Key]
                            .Select(kvp => documentIdProvider.GetId<string>(kvp)));

                        builder[scope.Key] = mappedValue;
                    }
                }
            }

            return builder;
        }

        /// <summary>
        /// The result is true when an environment used by any stored variable is among the
        /// available scopes but missing from the submitted environments. For example, stored scopes
        /// of Env-1 and Env-2, both available, with only Env-1 submitted, gives true. A null
        /// providedScopes or a null result from the provider gives false.
        /// </summary>
        async Task<bool> HasScopedEnvironmentPermissionChanges(VariableSet set, VariableScopeValues? providedScopes, CancellationToken cancellationToken)
        {
            // This gathers every environment id used in any stored variable's scope.
            var currentEnvironmentScopes = set.Variables.SelectMany(variable =>
                    variable.Scope.Where(scope => scope.Key == ScopeField.Environment)
                        .SelectMany(scope => scope.Value))
                .Distinct();

            var availableScopesBasedOnVariables =
                await variableScopesProvider.GetAvailableScopeValues(set, queryExecutor, cancellationToken);

            return availableScopesBasedOnVariables?.Environments.Where(e => currentEnvironmentScopes.Contains(e.Id)).Any(e1 => providedScopes != null && !providedScopes.Environments.Exists(e2 => e1.Id == e2.Id)) ?? false;
        }

        /// <summary>
        /// Every scope key of every submitted variable must be in the library allowed list. The
        /// first variable that breaks this throws, naming the variable and its disallowed keys.
        /// </summary>
        static void OnlyAllowedScopesUsed(VariableSetResource resource)
        {
            foreach (var variable in resource.Variables)
            {
                var disallowedScopes =
                    variable.Scope.Keys.Except(VariableScopesProvider.AllowedScopesForLibraryVariables).ToArray();
                if (disallowedScopes.Any())
                    throw new DomainException(
                        $"Variable '{variable.Name}' is scoped to {string.Join(",", disallowedScopes)} which is invalid in this context.");
            }
        }

        /// <summary>
        /// Only ScriptModule library sets are restricted. Every variable must be a script-module or
        /// script-module-language variable, with at most one of each. Each must be unprompted,
        /// unscoped and of String type, and that type is read from the resource before conversion.
        /// </summary>
        static void OnlyAllowedScriptModuleVariablesUsed(VariableSetResource resource, LibraryVariableSet owner)
        {
            if (owner.ContentType != VariableSetContentType.ScriptModule)
                return; // Anything goes!

            var unknownVariables = resource.Variables.Where(v => !SpecialVariables.IsLibraryScriptModule(v.Name)).Where(v => !SpecialVariables.IsLibraryScriptModuleLanguage(v.Name)).ToArray();

            if (unknownVariables.Any())
                throw new DomainException("The following variables are not one of the known variables for Script Modules: " + string.Join(", ", unknownVariables.Select(v => "'" + v.Name + "'")));

            var libraryScriptModuleVariables = resource.Variables.Where(v => SpecialVariables.IsLibraryScriptModule(v.Name)).ToArray();
            if (libraryScriptModuleVariables.Length > 1)
                throw new DomainException("Only one variable prefixed by " + SpecialVariables.Script.ModulePrefix + " is allowed in Script Modules.");

            var libraryScriptModuleLanguageVariables = resource.Variables.Where(v => SpecialVariables.IsLibraryScriptModuleLanguage(v.Name)).ToArray();

            if (libraryScriptModuleLanguageVariables.Length > 1)
                throw new DomainException("Only one variable prefixed by " + SpecialVariables.Script.ModuleLanguagePrefix + " is allowed in Script Modules.");

            foreach (var variable in libraryScriptModuleVariables.Concat(libraryScriptModuleLanguageVariables))
            {
                if (variable.Prompt != null)
                    throw new DomainException("Variable '" + variable.Name + "' cannot be configured as a prompted variable within a Script Module.");

                // An unscoped variable is one whose scope equals an empty ScopeSpecification; any
                // scope key makes it fail.
                if (!variable.Scope.Equals(new ScopeSpecification()))
                    throw new DomainException("Variable '" + variable.Name + "' cannot be scoped to anything within a Script Module.");

                if (variable.Type != VariableType.String)
                    throw new DomainException("Variable '" + variable.Name + "' cannot be any type other than String within a Script Module.");
            }
        }

        /// <summary>
        /// The VariableValidator result is checked first. After that, prompted variables are
        /// limited to environment, process and channel scopes.
        /// </summary>
        static void ValidateVariable(VariableDeclaration newVariable)
        {
            var validationResult = new VariableValidator().Validate(newVariable);
            if (!validationResult.IsValid)
                throw new DomainValidationException(validationResult);

            // Keys with no values are ignored, so an empty Role key on a prompted variable passes,
            // while a Role key holding a value throws.
            if (newVariable.IsPrompted && newVariable.Scope.Any(k => k.Key != ScopeField.Environment && k.Key != ScopeField.Process && k.Key != ScopeField.Channel && k.Value.Count > 0))
            {
                throw new DomainException(
                    "Prompted variables cannot be scoped to anything except environment, processes and channels. The variable '" + newVariable.Name + "' has other scope fields selected.");
            }
        }
    }
}
