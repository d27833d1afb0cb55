/*
 * Keeps tags shared by the activities of one handler run in an AsyncLocal, so each async flow sees
 * its own context. StartNew opens a scope, AddTag fills it, and ApplyTagsTo copies the tags onto
 * an activity.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Octopus.Shared.Util;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging;

public class HandlerActivityContext
{
    static readonly AsyncLocal<HandlerActivityContext> CurrentContext = new AsyncLocal<HandlerActivityContext>();

    readonly ConcurrentDictionary<string, string> commonTags = new();

    public static HandlerActivityContext Current => CurrentContext.Value!;


    /// <summary>
    /// Disposing the result puts back the previous context, so nested scopes unwind in order;
    /// Current is null when no scope is open.
    /// </summary>
    public static IDisposable StartNew()
    {
        var previousContext = CurrentContext.Value;
        CurrentContext.Value = new HandlerActivityContext();
        return new CallbackDisposable(() => CurrentContext.Value = previousContext);
    }

    public void AddTag(string name, string value) => commonTags.AddOrUpdate(name, _ => value, (_, _) => value);

    public void ApplyTagsTo(Activity activity)
    {
        // Tags already on the activity win, and only keys the activity lacks are copied.
        var currentTagKeys = activity.Tags.Select(t => t.Key).ToHashSet();

        foreach (var tag in commonTags.Where(t => !currentTagKeys.Contains(t.Key)))
        {
            activity.SetTag(tag.Key, tag.Value);
        }
    }
}
