using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes
{
    // Implemented in EFC 7.0 as a way for providers to separate translating method calls from translating SQL components
    // https://learn.microsoft.com/en-us/ef/core/providers/writing-a-provider#relational-database-providers-1
    // Registered in TinyTypeMethodCallTranslatorInitializer
    internal sealed class TinyTypeMethodCallTranslatorPlugin : IMethodCallTranslatorPlugin
    {
        /// <summary>
        /// EF Core asks each translator in turn and uses the first non-null result, so the single
        /// translator here only answers for calls it recognises and returns null otherwise.
        /// </summary>
        public TinyTypeMethodCallTranslatorPlugin()
        {
            Translators = new List<IMethodCallTranslator>
            {
                new TinyTypeMethodCallTranslator()
            };
        }

        public IEnumerable<IMethodCallTranslator> Translators { get; }
    }
}
