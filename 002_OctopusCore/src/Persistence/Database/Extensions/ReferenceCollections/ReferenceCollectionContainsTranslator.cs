using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Octopus.Core.Persistence.Database.Functions;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Extensions.ReferenceCollections
{
    /// <summary>
    /// Translates Contains on reference collection columns into the
    /// ReferenceCollectionContainsFunction SQL. It returns null for any shape it does not handle,
    /// so EF Core falls back to its other translators.
    /// </summary>
    public sealed class ReferenceCollectionContainsTranslator : IMethodCallTranslator
    {
        private readonly ISqlExpressionFactory sqlExpressionFactory;
        private readonly string[] referenceCollectionTypeNames;

        public ReferenceCollectionContainsTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            this.sqlExpressionFactory = sqlExpressionFactory;
            this.referenceCollectionTypeNames = new[]
            {
                nameof(ReferenceCollection), typeof(ReferenceCollection<>).Name, nameof(ReadOnlyReferenceCollection), typeof(ReadOnlyReferenceCollection<>).Name
            };
        }

        public SqlExpression? Translate(
            SqlExpression? instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            // Only the method name is checked here; the collection type check follows after the
            // instance and argument have been worked out.
            if (method.Name != nameof(ReferenceCollection.Contains))
                return null;

            // This supports calling Contains like je.Payload.UsedActionTemplates.Contains(a => a.ActionId == "X")
            // which has 1 argument, or "ReferenceCollection.Contains(je.Payload.UsedActionTemplates, a => a.ActionId == "X")"
            // which has 2 arguments, where first is the collection, like we use on Query models (and the latter on snapshot models).
            if (!(arguments.Count == 1 || arguments.Count == 2))
                return null;

            // An instance call puts the collection in instance and the search value in
            // arguments[0]; a static call puts the collection in arguments[0] and the search value
            // in arguments[1].
            var matchExpression = instance ?? arguments[0];
            var referenceCollectionSearchArgument = instance == null ? arguments[1] : arguments[0];

            // This compares type names, not types, so the generic forms match through names such
            // as ReferenceCollection`1 whatever their type argument.
            if (!referenceCollectionTypeNames.Contains(matchExpression.Type.Name))
                return null;

            var instanceIsColumn = matchExpression is ColumnExpression;
            var argumentIsColumn = referenceCollectionSearchArgument is ColumnExpression;

            // ReferenceCollection<> needs to do string search on nchar columns, which are fixed length, and so need to
            // be trimmed. i.e. the column "id-123" is stored as "id-123   ", and we need to search for "%/id-123%" in
            // SQL. ReadOnlyReferenceCollection<> is designed for use on SQL columns, and to use the table's case sensitivity,
            // search directly, and ignore trailing spaces.

            // Javascript based queries use Contains("string") or Contains(x => x == "string"). These need to be trimmed.
            // Also Contains(x => x == a.Id) and Contains(x => x == another column)
            var javascriptStyleQuery = instanceIsColumn && !argumentIsColumn;
            // Query to query based searches use another Query.
            var queryStyleQuery = instanceIsColumn && argumentIsColumn;

            // We do not handle these types of queries and should just translate without trimming
            var unknownQueryStyle = !javascriptStyleQuery && !queryStyleQuery;
            if (unknownQueryStyle)
                return null;

            // The non-generic collections hold plain strings, so no element type check is needed
            // before translating.
            if (matchExpression.Type == typeof(ReferenceCollection) ||
                matchExpression.Type == typeof(ReadOnlyReferenceCollection))
            {
                referenceCollectionSearchArgument =
                    sqlExpressionFactory.ApplyDefaultTypeMapping(referenceCollectionSearchArgument);

                return ReferenceCollectionContainsFunction.Translation(
                    new[]
                    {
                        matchExpression,
                        referenceCollectionSearchArgument
                    });
            }

            if (matchExpression.Type.Name == typeof(ReferenceCollection<>).Name ||
                matchExpression.Type.Name == typeof(ReadOnlyReferenceCollection<>).Name)
            {
                // Make sure we are searching for a string, or a tinytype of string
                if (!referenceCollectionSearchArgument.Type.IsTinyType() &&
                    referenceCollectionSearchArgument.Type != typeof(string))
                    return null;
                if (referenceCollectionSearchArgument.Type.IsTinyType() &&
                    referenceCollectionSearchArgument.Type.UnderlyingValueType() != typeof(string))
                    return null;

                // The default type mapping is applied so that a parameter or constant search value
                // gets a SQL type before it is passed into the function.
                referenceCollectionSearchArgument =
                    sqlExpressionFactory.ApplyDefaultTypeMapping(referenceCollectionSearchArgument);

                return ReferenceCollectionContainsFunction.Translation(
                    new[]
                    {
                        matchExpression,
                        referenceCollectionSearchArgument
                    });
            }

            return null;
        }
    }
}
