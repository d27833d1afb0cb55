/*
 * Naming helpers for objects the migration creates. Names get a fixed prefix and are capped at 200
 * characters, and descriptions name the object they were based on and include a help link.
 */
using System;
using Octopus.Core.UpgradeScripts.LibraryVariableSets;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Links;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    abstract class LvsMigration
    {
        const int DefaultMaxStringLength = 200;

        static string LegacyPrefix => "Library Variable Set Migration - ";

        protected static string LegacyDescription(string entity, INamed named) => $"This {entity} was created by Octopus (it is based on {named.Name}) as part of migrating " +
                                                                                  $"user permissions, see: {OctoLink.Create("LibraryVariableSetAccessMigration")}";

        protected static string LegacyName(INamed namedDoc)
        {
            // The prefix is 33 characters long, so a 180-character name gives 213 characters in
            // all, which is cut to 200 by keeping the first 167 characters of the name.
            string Truncate(string s) => s[..Math.Min(s.Length, DefaultMaxStringLength)];
            return Truncate(LegacyPrefix + namedDoc.Name);
        }
    }
}
