/*
 * Wraps account-verification failures in a domain exception whose message always starts with an
 * "Unable to verify account:" header line. Each constructor builds the full message through a
 * static helper before the base exception is created. The exception form adds the mapped
 * knowledge-base text when one is found, then the exception's own message, then the message of its
 * immediate inner exception.
 */
using System;
using System.Text;
using Octopus.Core.Model.Exceptions;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.Features.Accounts
{
    public class AccountTestException : DomainException
    {
        public AccountTestException(string message) : base(BuildMessage(message))
        {
        }

        public AccountTestException(Exception ex) : base(BuildMessage(ex))
        {
        }

        static string BuildMessage(string message)
        {
            var output = new StringBuilder($"Unable to verify account:{Environment.NewLine}");

            output.Append(message);

            return output.ToString();
        }

        static string BuildMessage(Exception ex)
        {
            var output = new StringBuilder($"Unable to verify account:{Environment.NewLine}");

            // When the knowledge base recognises the exception, its display text comes first and
            // the raw message is labelled "Exception:" beneath it; otherwise the raw message
            // follows the header directly.
            if (ExceptionKnowledgeBase.Instance.TryMap(ex, out var errorInfo))
            {
                output.Append(errorInfo.ToDisplayString());
                output.AppendLine();
                output.AppendLine("Exception:");
            }

            output.Append(ex.Message);

            // Only one level of inner exception is included, so messages from deeper nesting are
            // left out.
            if (ex.InnerException != null)
            {
                output.AppendLine();
                output.AppendLine("Inner Exception:");
                output.Append(ex.InnerException.Message);
            }

            return output.ToString();
        }
    }
}
