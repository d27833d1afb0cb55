/*
 * Supplies EF Core with one member translator, a TinyTypeExtensionTranslator built on the given
 * SQL expression factory.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    sealed class RelationalMemberCallTranslatorPlugin : IMemberTranslatorPlugin
    {
        public RelationalMemberCallTranslatorPlugin(ISqlExpressionFactory sqlExpressionFactory)
        {
            Translators = new List<IMemberTranslator> { new TinyTypeExtensionTranslator(sqlExpressionFactory) };
        }

        public IEnumerable<IMemberTranslator> Translators { get; }
    }
}
