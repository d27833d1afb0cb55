/*
 * Hands Entity Framework Core one TinyTypeMemberTranslator, created once when the plugin is
 * constructed.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes;

internal sealed class TinyTypeMemberTranslatorPlugin : IMemberTranslatorPlugin
{
    public TinyTypeMemberTranslatorPlugin()
    {
        List<IMemberTranslator> collection =
        [
            new TinyTypeMemberTranslator()
        ];
        Translators = collection;
    }

    public IEnumerable<IMemberTranslator> Translators { get; }
}
