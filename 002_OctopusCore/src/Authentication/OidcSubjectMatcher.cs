using System;

namespace Octopus.Core.Authentication
{
    // This class only exists to wrap the external type System.IO.Enumeration.FileSystemName
    // It's recommended by the compiler to wrap external types so that TeamCity can't fail compilation
    // unless we explicitly add suppression. (A build in TeamCity happens with a breaking compiler change)
    public static class OidcSubjectMatcher
    {
        /// <summary>
        /// Matches with simple wildcards, where * stands for any run of characters and ? for one
        /// character. The comparison is case-sensitive because ignoreCase is false.
        /// </summary>
        public static bool IsMatch(string subjectPattern, string targetSubject)
        {
            // Yes, this API is somewhat required over string.Contains
            return System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(subjectPattern.AsSpan(), targetSubject.AsSpan(), false);
        }
    }
}
