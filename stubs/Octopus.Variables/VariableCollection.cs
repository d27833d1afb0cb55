// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
#nullable disable annotations
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using Octostache;

namespace Octopus.Variables
{
    /// <summary>
    /// Writers swap the whole immutable list under a lock, while readers take the current list
    /// without locking and so always see one consistent snapshot.
    /// </summary>
    [DebuggerTypeProxy(typeof (VariableCollectionDebugView))]
    [DebuggerDisplay("Count = {Count}")]
    public class VariableCollection : ICollection<VariableDeclaration>
    {
        readonly object sync = new object();
        ImmutableList<VariableDeclaration> items = ImmutableList<VariableDeclaration>.Empty;

        public VariableCollection()
        {
        }

        public VariableCollection(IEnumerable<VariableDeclaration> variables )
        {
            AddRange(variables);
        }

        /// <summary>A copy whose declarations (scope and prompt included) are copies too, so that neither side sees the other's edits.</summary>
        public VariableCollection DeepClone() => new(items.Select(v => v.DuplicateWithId(_ => { })));

        /// <summary>
        /// Takes the value and its sensitive flag from the PropertyValue and leaves the variable
        /// unscoped.
        /// </summary>
        public void Add(string name, PropertyValue value)
        {
            Add(new VariableDeclaration(name, value, scope: null));
        }

        public void Add(string name, string value, bool isSensitive = false)
        {
            Add(new VariableDeclaration(name, value, isSensitive));
        }

        public void Add(string name, IEnumerable<string> value, bool isSensitive = false)
        {
            // Joins the values with commas, so ["a","b"] is stored as "a,b".
            Add(new VariableDeclaration(name, string.Join(",", value.ToArray()), isSensitive));
        }

        public void Add(string name, PropertyValue value, bool isSensitive)
        {
            var v = new VariableDeclaration(name, value, isSensitive);
            Add(v);
        }

        public void Add(VariableDeclarationBuilder variable)
        {
            Add(variable.Build());
        }

        public void Add(VariableDeclaration variable)
        {
            lock (sync)
            {
                items = items.Add(variable);
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                items = items.Clear();
            }
        }

        public bool Contains(VariableDeclaration item)
        {
            // Reads without the lock; the list may change right after this returns.
            return items.Contains(item);
        }

        public void CopyTo(VariableDeclaration[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        public bool Remove(VariableDeclaration item)
        {
            lock (sync)
            {
                var result = items.Contains(item);
                if (result)
                    items = items.Remove(item);

                return result;
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void AddRange(IEnumerable<VariableDeclaration> variables)
        {
            lock (sync)
            {
                items = items.AddRange(variables);
            }
        }

        /// <summary>Returns the variables it displaced.</summary>
        public IReadOnlyList<VariableDeclaration> AddOrReplace(VariableDeclaration variable)
        {
            lock (sync)
            {
                // A variable is replaced only when both the name (ignoring case) and the scope are
                // equal, so the same name under another scope is kept.
                var displaced = items.Where(x => x.Name.Equals(variable.Name, StringComparison.OrdinalIgnoreCase) && x.Scope.Equals(variable.Scope)).ToArray();
                items = items.RemoveRange(displaced);
                items = items.Add(variable);
                return displaced;
            }
        }

        public void AddOrReplaceRange(IReadOnlyList<VariableDeclaration> variables)
        {
            // The lookup and key set are built outside the lock, so an existing variable is
            // dropped only if some incoming variable has the same name and an equal scope.
            var toAddLookup = variables.ToLookup(v => v.Name, StringComparer.OrdinalIgnoreCase);
            var keys = new HashSet<string>(variables.Select(v => v.Name), StringComparer.OrdinalIgnoreCase);

            lock (sync)
            {
                items = items.RemoveAll(v => keys.Contains(v.Name) && toAddLookup[v.Name].Any(l => l.Scope.Equals(v.Scope)));

                // Every incoming variable is added, so duplicates within the input list stay
                // duplicates.
                items = items.AddRange(variables);
            }
        }

        public void AddOrUpdate(VariableDeclaration variable, Func<string, string> updateCurrentValue)
        {
            lock (sync)
            {
                // Enumerates the current snapshot while holding the lock, so the match and the
                // Replace below see the same list.
                var existing = this.FirstOrDefault(x => x.Name.Equals(variable.Name, StringComparison.OrdinalIgnoreCase) && x.Scope.Equals(variable.Scope));
                if (existing == null)
                {
                    items = items.Add(variable);
                    return;
                }

                var newValue = existing.Builder();
                // Only the value changes; the Id, scope, type and prompt of the existing entry
                // stay the same.
                newValue.Value = updateCurrentValue(existing.Value);
                items = items.Replace(existing, newValue.Build());
            }
        }

        /// <summary>Returns whether the variable to remove was present (and so replaced).</summary>
        public bool Replace(VariableDeclaration remove, VariableDeclaration add)
        {
            lock (sync)
            {
                // Does nothing when the variable to remove is not present, so the new variable is
                // not added either.
                if (!items.Contains(remove))
                    return false;
                items = items.Replace(remove, add);
                return true;
            }
        }

        public void RemoveWhere(Predicate<VariableDeclaration> match)
        {
            lock (sync)
            {
                items = items.RemoveAll(match);
            }
        }

        /// <summary>
        /// Keeps the variables whose scope applies to the scenario, and for each name (ignoring
        /// case) the one with the highest scope rank. When ranks tie, the first in list order wins.
        /// </summary>
        public VariableCollection Select(ScopeScenario scopeScenario) => Select(scopeScenario, null);

        /// <summary>As <see cref="Select(ScopeScenario)"/>, with tenant tags matched through the factory's tags.</summary>
        public VariableCollection Select(ScopeScenario scopeScenario, BaseTagTesterFactory? tagTesterFactory)
        {
            return new VariableCollection(
                this.Where(v => scopeScenario.AppliesTo(v.Scope, tagTesterFactory))
                    .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(a => a.Scope.Rank()).First()));
        }

        /// <summary>
        /// Finds names defined by a non-user variable scoped to a step that a user-scoped variable,
        /// also visible in this scenario, overrides. Each name is returned once, ignoring case.
        /// </summary>
        public IReadOnlyList<string> GetUserVariableNamesThatOverrideNonUserActionVariables(ScopeScenario scopeScenario) => GetUserVariableNamesThatOverrideNonUserActionVariables(scopeScenario, null);

        public IReadOnlyList<string> GetUserVariableNamesThatOverrideNonUserActionVariables(ScopeScenario scopeScenario, BaseTagTesterFactory? tagTesterFactory)
        {
            var visibleVariables = items.Where(v => scopeScenario.AppliesTo(v.Scope, tagTesterFactory)).ToArray();
            var stepDefinedNames = visibleVariables.Where(v => v.Scope.IsScopedTo(ScopeField.Action) && !v.Scope.IsUser()).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return visibleVariables.Where(v => stepDefinedNames.Contains(v.Name)).Where(v => v.Scope.IsUser()).Select(v => v.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public string[] GetSensitiveValues()
        {
            return this.Where(v => v.IsSensitive).Select(v => v.Value).ToArray();
        }

        /// <summary>
        /// Unlike Select, this keeps every variable the scenario does not exclude, including
        /// several with the same name.
        /// </summary>
        public VariableCollection Slice(ScopeScenario scopeScenario) => Slice(scopeScenario, null);

        /// <summary>As <see cref="Slice(ScopeScenario)"/>, with tenant tags matched through the factory's tags.</summary>
        public VariableCollection Slice(ScopeScenario scopeScenario, BaseTagTesterFactory? tagTesterFactory)
        {
            return new VariableCollection(items.Where(v => !scopeScenario.Excludes(v.Scope, tagTesterFactory)));
        }

        public VariableDictionary ToDictionary(ScopeScenario scenario) => ToDictionary(scenario, null);

        /// <summary>As <see cref="ToDictionary(ScopeScenario)"/>, with tenant tags matched through the factory's tags.</summary>
        public VariableDictionary ToDictionary(ScopeScenario scenario, BaseTagTesterFactory? tagTesterFactory)
        {
            var result = new VariableDictionary();
            foreach (var variable in Select(scenario, tagTesterFactory))
            {
                result.Set(variable.Name, variable.Value);
            }

            return result;
        }

        public VariableDictionary ToDictionary()
        {
            var result = new VariableDictionary();
            // Lower ranks are set first so that higher-ranked scopes overwrite them. If ranks are
            // equal, the later variable in the list wins.
            foreach (var variable in items.OrderBy(a => a.Scope.Rank()))
            {
                result.Set(variable.Name, variable.Value);
            }

            return result;
        }

        /// <summary>
        /// Do NOT use this in a loop, convert to a dictionary first, this just exists for plucking a few pieces of data from a Variable Collection
        /// </summary>
        public string GetAfterConvertingToDictionarySlow(string name)
        {
            // Builds the whole dictionary on every call.
            return ToDictionary().Get(name);
        }

        /// <summary>
        /// "Defines" the behavior of removing a value from a variable inside the
        /// context of a project, environment, tenant and tenant tag context.
        /// 
        /// For example, say a variable is scoped to A and C, then when removing A,
        /// it will lose its scope to A. When it is empty, the variable is dropped.
        /// </summary>
        public ModifyReferencesResult ModifyReferencesInFieldRemovingVariablesWhereAllRefsAreRemoved(ScopeField field, Func<ScopeValue, IEnumerable<string>> modification)
        {
            var added = new List<VariableDeclaration>();
            var removed = new List<VariableDeclaration>();

            lock (sync)
            {
                // Where iterates the list captured at this point, so reassigning items inside the
                // loop does not disturb the enumeration.
                foreach (var variable in items.Where(v => v.Scope.ContainsKey(field)))
                {
                    var refs = variable.Scope[field];
                    var newRefs = new ScopeValue(modification(refs));

                    // The variable is left alone when the new references hold the same count and
                    // the same members as the old ones.
                    if (refs.Count == newRefs.Count)
                    {
                        if (refs.Intersect(newRefs).Count() == refs.Count)
                        {
                            continue;
                        }
                    }

                    removed.Add(variable);

                    // A variable that has lost all its references in this field is removed, not
                    // left with an empty scope.
                    if (newRefs.Count == 0)
                    {
                        items = items.Remove(variable);
                    }
                    else
                    {
                        var newVariable = variable.Builder();
                        newVariable.Scope[field] = new ScopeValue(newRefs);

                        var replacement = newVariable.Build();
                        added.Add(replacement);
                        items = items.Replace(variable, replacement);
                    }
                }
            }

            return new ModifyReferencesResult(added, removed);
        }

        /// <summary>A read-only snapshot of the current variables.</summary>
        public ReadOnlyVariableCollection AsReadOnly() => new(items);

        public IEnumerator<VariableDeclaration> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Adds each variable separately, taking the lock once per item, so readers may see a
        /// partly extended collection.
        /// </summary>
        public void Extend(VariableCollection variables)
        {
            foreach (var variable in variables)
            {
                Add(variable);
            }
        }

        /// <summary>
        /// What a reference modification did: a variable whose scope changed is listed as removed
        /// (old declaration) and added (new declaration); a dropped variable only as removed.
        /// </summary>
        public sealed record ModifyReferencesResult(IReadOnlyCollection<VariableDeclaration> Added, IReadOnlyCollection<VariableDeclaration> Removed)
        {
            public bool WasModified => Removed.Count > 0;

            public static implicit operator bool(ModifyReferencesResult result) => result.WasModified;
        }

        internal sealed class VariableCollectionDebugView
        {
            private VariableCollection collection;

            public VariableCollectionDebugView(VariableCollection collection)
            {
                this.collection = collection;
            }

            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public VariableDeclaration[] Items
            {
                get
                {
                    var items = new VariableDeclaration[collection.Count];
                    collection.CopyTo(items, 0);
                    return items;
                }
            }
        }
    }
}
