/*
 * Registers a knowledge-base rule that turns a padding failure during decryption into a readable
 * message about exported sensitive data that cannot be decrypted. The program constructor calls it
 * at startup, before any command runs.
 */
using System.Security.Cryptography;
using Octopus.Shared.Diagnostics.KnowledgeBase;

namespace Octopus.Migrator
{
    internal static class ExceptionKnowledgeBaseInitializer
    {
        public static void Initialize()
        {
            ExceptionKnowledgeBase.AddRule(r =>
            {
                // The match is on the message text, so CryptographicExceptions with other messages
                // don't match this rule.
                r.ExceptionIs<CryptographicException>(ex => ex.Message.Contains("Padding is invalid and cannot be removed"))
                    .EntrySummaryIs("Sensitive data in this export cannot be decrypted")
                    .EntryHelpTextIs(
                        "This usually happens when you use the wrong password when importing. Check the password and try importing again. If that doesn't work, try exporting again and make sure to use the same password for both the export and import.")
                    .EntryHelpLinkIs("http://go.vendor.example/DataMigration");
            });
        }
    }
}
