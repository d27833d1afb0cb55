/*
 * Registers one mapping in the shared exception knowledge base: a CryptographicException whose
 * message mentions invalid padding is reported as a safe user error saying the export's sensitive
 * data cannot be decrypted. The error carries password help text and a help link. Initialize must
 * run before such exceptions are translated.
 */
using System;
using System.Security.Cryptography;
using Octopus.Diagnostics.ExceptionErrorMapping;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Links;

namespace Octopus.Migrator.Cli
{
    internal static class ExceptionKnowledgeBaseInitializer
    {
        public static void Initialize()
        {
            // Matching is by message substring, so a CryptographicException with any other message
            // is not covered by this entry.
            ExceptionKnowledgeBase.Instance.Register<CryptographicException>(
                ex => ex.Message.Contains("Padding is invalid and cannot be removed"),
                ex => new ErrorInfo(
                    "Sensitive data in this export cannot be decrypted",
                    ErrorKind.UserError,
                    ErrorSafety.Safe)
                {
                    HelpText =
                        "This usually happens when you use the wrong password when importing. Check the password and try importing again. If that doesn't work, try exporting again and make sure to use the same password for both the export and import.",
                    HelpLink = OctoLink.Create("DataMigration")
                });
        }
    }
}
