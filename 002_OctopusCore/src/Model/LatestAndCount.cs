/*
 * Pairs an optional byte array named Latest with an integer count.
 */
namespace Octopus.Core.Model;

public class LatestAndCount
{
    public byte[]? Latest { get; set; }
    public int Count { get; set; }
}
