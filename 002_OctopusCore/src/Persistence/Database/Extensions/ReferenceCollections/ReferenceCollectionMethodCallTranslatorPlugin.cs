using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;

namespace Octopus.Core.Persistence.Database.Extensions.ReferenceCollections
{
    // Implemented in EFC 7.0 as a way for providers to separate translating method calls from translating SQL components
    // https://learn.microsoft.com/en-us/ef/core/providers/writing-a-provider#relational-database-providers-1
    internal sealed class ReferenceCollectionMethodCallTranslatorPlugin : IMethodCallTranslatorPlugin
    {
        /// <summary>
        /// Both translators share the sqlExpressionFactory that EF Core injects, and they are tried
        /// in the listed order.
        /// </summary>
        public ReferenceCollectionMethodCallTranslatorPlugin(ISqlExpressionFactory sqlExpressionFactory)
        {
            Translators = new List<IMethodCallTranslator>
            {
                new ReferenceCollectionContainsTranslator(sqlExpressionFactory),
                new ReferenceCollectionIsEmptyTranslator()
            };
        }

        public IEnumerable<IMethodCallTranslator> Translators { get; }
    }
}
