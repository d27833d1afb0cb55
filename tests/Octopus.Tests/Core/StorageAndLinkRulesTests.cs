/*
 * Covers two rules: looking up per-partition latest values and row counts, and rewriting API link
 * hrefs during serialization. A row with no partition id is filed under the system partition, a
 * specific space is found by its id, and an unknown partition throws. Links beginning with ~ are
 * resolved against the base path the href converter supplies, while absolute URLs pass through
 * unchanged.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Newtonsoft.Json;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Serialization;
using Octopus.Core.Spaces;

namespace Octopus.Tests.Core;

public class StorageAndLinkRulesTests
{
    [Fact]
    public void Latest_and_counts_put_rows_without_a_partition_under_the_system_partition()
    {
        // Two rows for the Space type: one with no partition id and a count of 3, and one for
        // Spaces-1 with a count of 5 and a latest value.
        var rows = new Dictionary<Type, IEnumerable<LatestAndCountForTablePartition>>
        {
            [typeof(Space)] = new[]
            {
                new LatestAndCountForTablePartition { PartitionId = null, Count = 3 },
                new LatestAndCountForTablePartition { PartitionId = "Spaces-1", Count = 5, Latest = new byte[] { 7 } }
            }
        };
        var counts = new LatestAndCountsForPartitions<Space>(rows);
        var space = new SpecificSpacePartition(new Space(new SpaceId("Spaces-1"), "Default", new SpaceSlug("default"), true));

        Assert.Equal(3, counts.GetCountFor(SystemPartition.Instance));
        Assert.Equal(5, counts.GetCountFor(space));
        Assert.Equal(new byte[] { 7 }, counts.GetLatestFor(space));
        // Spaces-2 has no row, so the lookup throws KeyNotFoundException instead of returning
        // zero.
        Assert.Throws<KeyNotFoundException>(() => counts.GetCountFor(new SpecificSpacePartition(new Space(new SpaceId("Spaces-2"), "Other", new SpaceSlug("other"), false))));
    }

    [Fact]
    public void Api_links_are_written_under_the_base_path()
    {
        var links = new LinkCollection().Add("Self", "~/api/spaces").Add("Web", "https://example.org/app");

        var underBase = JsonConvert.SerializeObject(links, JsonSerialization.GetBasicWebResponseSerializerSettings(new HrefConverter(() => "/octopus/")));
        // Without a converter the default settings resolve ~/api/spaces at the root, giving
        // /api/spaces.
        var atRoot = JsonConvert.SerializeObject(links, JsonSerialization.GetBasicWebResponseSerializerSettings());

        // ~/api/spaces under the base /octopus/ becomes /octopus/api/spaces, with a single slash
        // between the base and the path.
        Assert.Contains("\"/octopus/api/spaces\"", underBase);
        Assert.Contains("\"https://example.org/app\"", underBase);
        Assert.Contains("\"/api/spaces\"", atRoot);
    }
}
