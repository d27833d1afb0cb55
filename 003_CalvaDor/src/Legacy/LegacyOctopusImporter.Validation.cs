/*
 * Checks the source Octopus data before migration. Each listed document category is loaded and
 * scanned for names that repeat, ignoring case. Duplicates are logged as errors, and any duplicate
 * makes the migration stop with an exception. Projects also have their step names checked, but
 * repeated or invalid step names only produce warnings. Dispose runs each registered cleanup
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Util;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        void MakeSureEverythingIsReadyToBeMigrated()
        {
            var success = true;
            // The &= operator runs every check even after one fails, so all duplicates across all
            // categories are logged in one pass.
            success &= ValidateUniqueNames("machine", "machines");
            success &= ValidateUniqueNames("project", "projects",
                projectDocument =>
                {
                    // Step names compare without case, so "Deploy" and "deploy" count as a repeat
                    // within one project.
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (dynamic step in projectDocument.BodyDynamic.Steps)
                    {
                        if (names.Contains((string) step.Name))
                            log.WarnFormat("The step '{0}' in project '{1}' is not unique; a numeric suffix will be appended during migration.", step.Name, projectDocument.Reference.Name);
                        if (!PathSegmentValidator.IsValid((string)step.Name))
                            log.WarnFormat("The step name '{0}' in project '{1}' contains invalid characters. Characters other than letters, numbers, periods, commas, dashes, underscores or hashes will be replaced during migration.", step.Name, projectDocument.Reference.Name);
                        names.Add((string) step.Name);
                    }
                    // Returning true lets the duplicate check go on, because step problems never
                    // fail validation.
                    return true;
                });
            success &= ValidateUniqueNames("project group", "projectgroups");
            success &= ValidateUniqueNames("environment", "deploymentenvironments");
            success &= ValidateUniqueNames("feed", "feeds");
            success &= ValidateUniqueNames("user", "users");
            success &= ValidateUniqueNames("retention policy", "retentionpolicies");
            if (!success)
                throw new Exception("One or more items require modification in the source Octopus database before the migration can proceed.");
        }

        bool ValidateUniqueNames(string descr, string prefix, Func<Document, bool> onItem = null)
        {
            bool success = true;
            Func<Document, bool> onItemLocal = onItem ?? (param => true);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LoadAll(prefix, docs =>
            {
                foreach (var doc in docs)
                {
                    // A false from the callback leaves this lambda, so the remaining documents in
                    // this collection are skipped.
                    if (!onItemLocal(doc)) return;
                    if (seen.Contains((string) doc.Reference.Name)) // Dynamic equality comparisions break with case insensitivity... so force it to string.
                    {
                        log.ErrorFormat("The {0} '{1}' has a duplicate name; {2}s must have unique names before migration.", doc.Url, doc.Reference.Name, descr);
                        success = false;
                    }
                    // The name is added even when it is already present, so a third copy of a name
                    // is reported again.
                    seen.Add(doc.Reference.Name);
                }
            });
            return success;
        }

        public void Dispose()
        {
            foreach (var disposable in disposables)
                disposable();
        }
    }
}
