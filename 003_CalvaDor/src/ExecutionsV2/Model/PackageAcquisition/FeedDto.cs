/*
 * Carries a feed's identity and connection settings for package acquisition. FeedParameter runs
 * the uri, username and password delegates once, at construction. A failure in any of them does
 * not stop construction. Instead it resurfaces, wrapped in FeedParameterException, whenever that
 * value is read through Get.
 */
#nullable enable
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class FeedDto
{
    public FeedDto(string id, string name, FeedType feedType, Func<string> uri, Func<string> username, Func<SensitiveString> password, Feed feed)
    {
        Id = id;
        Name = name;
        FeedType = feedType;
        Uri = new FeedParameter<string>(uri);
        Username = new FeedParameter<string>(username);
        Password = new FeedParameter<SensitiveString>(password);
        Feed = feed;
    }

    public string Id { get; }
    public string Name { get; }
    public FeedType FeedType { get; }
    public FeedParameter<string> Uri { get; }
    public FeedParameter<string> Username { get; }
    public FeedParameter<SensitiveString> Password { get; }
    public Feed Feed { get; }

    /// <summary>
    /// A new array is built on each read and always offers both Server and ExecutionTarget,
    /// whatever the feed type.
    /// </summary>
    public PackageAcquisitionLocation[] PackageAcquisitionLocationOptions => [PackageAcquisitionLocation.Server, PackageAcquisitionLocation.ExecutionTarget];

    public bool IsMatch(FeedIdOrName feedIdOrName)
    {
        if (feedIdOrName == null)
        {
            throw new ArgumentNullException(nameof(feedIdOrName));
        }

        // Id is checked first, then Name, both ignoring case, so a value equal to either one
        // matches this feed.
        if (feedIdOrName.Value.EqualsIgnoreCase(Id))
        {
            return true;
        }

        return feedIdOrName.Value.EqualsIgnoreCase(Name);
    }

    /// <summary>
    /// Holds either the delegate's value or its exception, never both; nothing is retried later.
    /// </summary>
    public class FeedParameter<TValue>
    {
        private readonly TValue? value;
        private readonly Exception? exception;

        public FeedParameter(Func<TValue> func)
        {
            try
            {
                value = func();
            }
            catch (Exception e)
            {
                exception = e;
            }
        }

        public TValue Get()
        {
            if (exception is not null)
            {
                // Each Get on a failed parameter throws again, every time with a new wrapper
                // around the same original exception.
                throw new FeedParameterException(exception);
            }

            // If the delegate itself returned null, null comes back here despite the non-null
            // return type.
            return value!;
        }
    }
}
