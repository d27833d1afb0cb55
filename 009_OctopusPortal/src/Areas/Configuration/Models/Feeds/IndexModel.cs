/*
 * Holds the list of feed models for the feeds index.
 */
using System.Collections.Generic;

namespace Octopus.Portal.Areas.Configuration.Models.Feeds
{
  public class IndexModel
  {
    public IList<FeedModel> Feeds { get; set; }
  }
}
