/*
 * Action filter that sets the Git commit message for the current request before the action runs.
 * It looks for a single ICommitCommand argument and uses its ChangeDescription. When that is
 * blank, it falls back to the command type's DefaultChangeDescriptionAttribute, then to a fixed
 * text. Per-type attribute lookups are cached in a static dictionary shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.MessageContracts;
using Microsoft.AspNetCore.Mvc.Filters;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class GitCommitFilter : IAsyncActionFilter
    {
        private readonly IGitTransactionMetadata gitTransactionMetadata;

        public GitCommitFilter(IGitTransactionMetadata gitTransactionMetadata)
        {
            this.gitTransactionMetadata = gitTransactionMetadata;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // SingleOrDefault gives null when no argument is an ICommitCommand, leaving the
            // metadata untouched. It throws if an action receives two or more such arguments.
            var commitCommand = context.ActionArguments.Select(a => a.Value).OfType<ICommitCommand>().SingleOrDefault();

            if (commitCommand != null)
            {
                var commitMessage = ExtractCommitMessage(commitCommand);
                // Set before next runs, so any commit made during the action sees this message.
                gitTransactionMetadata.SetCommitMessage(commitMessage);
            }
            await next.Invoke();
        }

        /// <summary>
        /// Caches each type's attribute value, including null for types without the attribute, so
        /// reflection runs roughly once per command type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, string?> DefaultCommitMessages = new();
        private static string ExtractCommitMessage(ICommitCommand command)
        {
            // Whitespace-only text counts as missing, so a ChangeDescription of "   " falls
            // through to the defaults.
            var commitMessage = command.ChangeDescription.NullIfNullOrWhitespace();
            if (commitMessage is null)
            {
                commitMessage = DefaultCommitMessages.GetOrAdd(command.GetType(), GetDefaultChangeDescription);
            }

            // Example: a blank ChangeDescription on a type without the attribute yields null from
            // the cache, so the fixed text is used.
            commitMessage ??= "No commit message provided";
            return commitMessage;
        }

        private static string? GetDefaultChangeDescription(Type commandType)
        {
            // Returns null when the attribute is absent, and that null is cached like any other
            // value.
            return commandType.GetCustomAttribute<DefaultChangeDescriptionAttribute>()
                ?.DefaultChangeDescription;
        }
    }
}
