/*
 * Builds a SQL WHERE fragment that limits a document query to rows a set of restricted grants can
 * see. Column names come from the Nevermore document map for the model type, found by walking up
 * its base types, and each property restriction scope is matched to its column. The result ORs
 * together one branch for documents whose restricted columns are all blank with one AND branch per
 * grant. Single-value columns are compared by equality and multi-value columns by a pipe-delimited
 * LIKE match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Mapping;
using Octopus.Shared.Util;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class RestrictionSqlClause
    {
        /// <summary>
        /// Built once from all registered maps; ToDictionary throws if two maps share a Type.
        /// </summary>
        readonly Dictionary<Type, DocumentMap> documentMapByDocumentType;

        public RestrictionSqlClause(IEnumerable<DocumentMap> documentMaps)
        {
            documentMapByDocumentType = documentMaps.ToDictionary(map => map.Type);
        }

        public string AddRestrictingClause<TModel>(IEnumerable<RestrictedGrant> grants,
            IReadOnlyList<SingleValuePropertyRestrictionScope<TModel>> singleValueProperties,
            IReadOnlyList<MultiValuePropertyRestrictionScope<TModel>> multiValueProperties)
            where TModel : class
        {
            var documentMap = GetMap(typeof(TModel));
            var condition = new ConditionBuilder();
            // The outer OR joins the unscoped-document branch with each grant's branch, so a row
            // passes if any one of them matches.
            condition.PushOr();

            var grantArray = grants.ToArray();

            if (grantArray.Any())
            {
                // The unscoped branch is added only when at least one grant exists.
                AddIsCompletelyUnscopedDocumentCondition();
            }

            foreach (var grant in grantArray)
            {
                // If grant.For took its false fallback for every property of a grant, the method
                // returns an empty string instead of a partial clause.
                if (!AddGrantConditions(grant))
                    return string.Empty;
            }

            condition.Pop();

            return condition.ToString();

            void AddIsCompletelyUnscopedDocumentCondition()
            {
                // Every restricted column must be blank: each column contributes "= '' OR IS
                // NULL", and these groups are ANDed, so a row with any scope value set fails this
                // branch.
                condition.PushAnd();
                foreach (var property in singleValueProperties)
                {
                    var propertyColumnName = GetPropertyColumnName(property, documentMap);
                    AddUnscopedColumnCondition(propertyColumnName);
                }

                foreach (var property in multiValueProperties)
                {
                    var propertyColumnName = GetPropertyColumnName(property, documentMap);
                    AddUnscopedColumnCondition(propertyColumnName);
                }

                condition.Pop();
            }

            void AddUnscopedColumnCondition(string column)
            {
                condition.PushOr();
                condition.Condition("[" + column + "] = ''");
                condition.Condition("[" + column + "] IS NULL");
                condition.Pop();
            }

            bool AddGrantConditions(RestrictedGrant restriction)
            {
                condition.PushAnd();
                // Both helpers always run, each appending its conditions inside this AND group;
                // their flags are ORed, so the grant counts as applied if either list produced a
                // condition.
                var conditionsApplied =
                    ApplySingleValuePropertyQueryConditions(restriction, condition, singleValueProperties, documentMap);
                conditionsApplied |=
                    ApplyMultiValuePropertyQueryConditions(restriction, condition, multiValueProperties, documentMap);

                condition.Pop();

                return conditionsApplied;
            }
        }

        bool ApplyMultiValuePropertyQueryConditions<TModel>(
            RestrictedGrant grant, 
            ConditionBuilder condition, 
            IReadOnlyList<MultiValuePropertyRestrictionScope<TModel>> multiValueProperties,
            DocumentMap documentMap)
            where TModel : class
        {
            // The call sits before the | operator and | does not short-circuit, so every property
            // is visited even after one has returned true.
            return multiValueProperties.Aggregate(false, (conditionsApplied, property) => AddPropertyConditions(property) | conditionsApplied);

            bool AddPropertyConditions(MultiValuePropertyRestrictionScope<TModel> property)
            {
                return grant.For(property.Scope, () => false, forThisScope =>
                {
                    // An empty reference list appends the always-false "0 = 1", which makes this
                    // grant's whole AND group match nothing while still reporting the property as
                    // applied.
                    if (forThisScope.None())
                    {
                        //if we have no global permissions for the project scope, don't allow this at all from the beginning
                        condition.Condition("0 = 1");
                    }
                    else
                    {
                        var propertyColumnName = GetPropertyColumnName(property, documentMap);

                        condition.PushOr();
                        foreach (var reference in forThisScope)
                        {
                            // The pattern needs the reference to sit between two pipe characters
                            // in the column text; e.g. reference Env-1 gives [col] LIKE
                            // '%|Env-1|%', which matches '|Env-1|Env-2|' but not '|Env-10|'.
                            condition.Condition("[" + propertyColumnName + "] LIKE '%|", EscapeSqlLiteral(reference), "|%'");
                        }
                        condition.Pop();
                    }

                    return true;
                });
            }
        }

        static string GetPropertyColumnName(PropertyRestrictionScope restrictable, DocumentMap documentMap)
        {
            // The Id column is matched first; otherwise the first indexed column mapped to the
            // same property is used, and First throws InvalidOperationException when there is
            // none.
            if (documentMap.IdColumn?.Property.Equals(restrictable.Property) ?? false)
            {
                return documentMap.IdColumn.ColumnName;
            }
            else
            {
                return documentMap.IndexedColumns
                    .First(t => t.Property != null && t.Property.Equals(restrictable.Property)).ColumnName;
            }
        }

        bool ApplySingleValuePropertyQueryConditions<TModel>(
            RestrictedGrant grant, 
            ConditionBuilder condition, 
            IReadOnlyList<SingleValuePropertyRestrictionScope<TModel>> singleValueProperties,
            DocumentMap documentMap)
            where TModel : class
        {
            return singleValueProperties.Aggregate(false, (conditionsApplied, property) => AddPropertyConditions(property) | conditionsApplied);

            bool AddPropertyConditions(SingleValuePropertyRestrictionScope<TModel> property)
            {
                return grant.For(property.Scope, () => false, forThisScope =>
                {
                    if (forThisScope.None())
                    {
                        //if we have no global permissions for the project scope, don't allow this at all from the beginning
                        condition.Condition("0 = 1");
                    }
                    else
                    {
                        var propertyColumnName = GetPropertyColumnName(property, documentMap);

                        condition.PushOr();
                        foreach (var reference in forThisScope)
                        {
                            // Each reference adds an equality, and these are ORed; e.g. references
                            // A and B on column ProjectId give [ProjectId] = 'A' OR [ProjectId] =
                            // 'B'.
                            condition.Condition("[" + propertyColumnName + "] = '" + EscapeSqlLiteral(reference) + "'");
                        }
                        condition.Pop();
                    }

                    return true;
                });
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted literal, e.g. a'b becomes
        /// a''b; a null value stays null.
        /// </summary>
        static string EscapeSqlLiteral(string value) => value?.Replace("'", "''");

        DocumentMap GetMap(Type type)
        {
            if (type == typeof(object))
                return null;
            // Walks up the base types until one has a map and returns null once object is reached;
            // e.g. a subclass without its own map uses its parent's map.
            return documentMapByDocumentType.TryGetValue(type, out var map) ? map : GetMap(type.BaseType);
        }
    }
}
