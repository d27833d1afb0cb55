/*
 * Bounds and cleans text messages received from a remote. ProcessMessage appends to a caller-owned
 * list, cutting each entry to 1000 characters and capping the list's size. SanitizeMessage strips
 * control characters and angle brackets.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Octopus.Core.Git.Repositories
{
    public static class RemoteMessageProcessor
    {
        const int RemoteMessageMaxCount = 100;
        const int RemoteMessageMaxLength = 1000;

        public static void ProcessMessage(IList<string> messages, string newMessage)
        {
            if (messages.Count < RemoteMessageMaxCount)
            {
                messages.Add(TruncateProgressMessage(newMessage));
                return;
            }

            // At exactly 100 entries a single marker is added, making the count 101, so every
            // later message is dropped.
            if (messages.Count == RemoteMessageMaxCount)
            {
                messages.Add("(Messaged truncated)");
            }
        }

        static string TruncateProgressMessage(string message)
        {
            if (message.Length <= RemoteMessageMaxLength)
            {
                return message;
            }

            return message.Substring(0, RemoteMessageMaxLength);
        }

        public static string SanitizeMessage(string message)
        {
            var sanitizeRegexTimeout = TimeSpan.FromSeconds(1);

            try
            {
                // Line feed and carriage return fall outside the ranges and are kept; tab is
                // removed.
                return Regex.Replace(message, @"[\x00-\x09\x0B\x0C\x0E-\x1F<>]", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.NonBacktracking, sanitizeRegexTimeout);
            }
            catch (RegexMatchTimeoutException)
            {
                // A match exceeding the one-second timeout yields an empty string rather than
                // partly cleaned text.
                return string.Empty;
            }
        }
    }
}
